using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // The pieces the stage's steps share: the run's own calls, the per-step scopes and the gate's codes.
    internal sealed partial class DrawingStageTool : SwTool
    {
        // drawing_check issue codes each stage's gate holds against the drawing.
        private static readonly Dictionary<string, string[]> GateCodes = new Dictionary<string, string[]>
        {
            ["views"] = new[] { "no_views", "view_off_sheet", "views_too_close", "non_standard_scale", "no_sheet_format", "sheet_format_orientation" },
            ["datums"] = new[] { "undefined_datum", "datum_on_dimension", "dangling" },
            ["overall"] = new[] { "off_sheet", "outside_border", "overlaps", "dangling" },
            ["features"] = new[] { "duplicate", "duplicate_value", "dangling", "on_hidden_line", "on_tangent_edge", "on_background_edge", "overlaps", "suspicious_value", "view_without_dimensions" },
            ["sections"] = new[] { "detail_without_dimensions", "detail_overall_dimension", "view_without_dimensions", "duplicate_value", "dangling" },
            ["gdt"] = new[] { "frame_symbol_blank", "frame_without_datums", "undefined_datum", "dangling" },
            ["tables"] = new[] { "off_sheet", "outside_border", "overlaps" },
            ["notes"] = new[] { "title_block_text_overflow", "empty_properties", "outside_border" },
            ["layout"] = new[] { "off_sheet", "outside_border", "overlaps", "too_close_to_view", "long_leader", "view_off_sheet", "views_too_close" },
        };

        private static string ItemKind(Args i) { return (i.Str("kind", null) ?? "").Trim().ToLowerInvariant(); }

        // The plan tool reports an item without a feature name under its kind.
        private static string FeatureKey(Args i) { return i.Str("feature", null) ?? i.Str("kind", null); }

        // The standard view that looks along the given view direction (the view's z axis in the model), or null.
        private static string OrientationName(double[] z)
        {
            string[] names = { "*Right", "*Left", "*Top", "*Bottom", "*Front", "*Back" };
            for (int k = 0; k < 3; k++)
                if (Math.Abs(Math.Abs(z[k]) - 1) < 1e-3) return names[2 * k + (z[k] > 0 ? 0 : 1)];
            return null;
        }

        private static double Dot(double[] a, double[] b) { return U.D(a, b); }

        // Two faces' boxes overlap across the normal (model box: xmin, ymin, zmin, xmax, ymax, zmax).
        private static bool Overlaps(double[] a, double[] b, double[] normal)
        {
            for (int k = 0; k < 3; k++)
                if (Math.Abs(normal[k]) < 0.9 && (a[k] > b[k + 3] + 1e-6 || b[k] > a[k + 3] + 1e-6)) return false;
            return true;
        }

        // Of two sizes of one feature, a diameter with its count ("4X") is kept before a radius.
        private static int DimensionRank(Layout.Ann x)
        {
            return (x.DimType == "diameter" ? 2 : 0) + (Regex.IsMatch(x.Text ?? "", @"\d+\s*[X×x]") ? 1 : 0);
        }

        // A size belongs in a plain view rather than a section or detail.
        private static bool InPreferredView(Layout.Ann x, Dictionary<string, int> viewType)
        {
            return viewType.TryGetValue(x.View ?? "", out int t) && t != (int)swDrawingViewTypes_e.swDrawingSectionView && t != (int)swDrawingViewTypes_e.swDrawingDetailView;
        }

        // A later sheet named "N - NAME" shows NAME at the top left of its frame.
        private static string SheetHeading(DrawingDoc drw)
        {
            string name = ((Sheet)drw.GetCurrentSheet()).GetName();
            var m = Regex.Match(name ?? "", @"^\s*(\d+)\s*-\s*(\S.*)$");
            if (!m.Success || m.Groups[1].Value == "1") return null;
            string heading = m.Groups[2].Value.Trim().ToUpperInvariant();
            if (Layout.Annotations(drw, false).Any(x => x.View == "(sheet)" && x.Kind == "note" && (x.Text ?? "").Trim() == heading)) return null;
            var frame = Layout.Border(Layout.SheetSize(drw));
            var note = ((ModelDoc2)drw).InsertNote(heading) as Note;
            if (note == null) return null;
            ((Annotation)note.GetAnnotation()).SetPosition2(frame[0] + 0.01, frame[3] - 0.008, 0);
            return "sheet heading '" + heading + "' on " + name;
        }

        // The notes stage: general notes on sheet 1, title-block properties, surface finish, DRAFT marking.
        private static void Notes(ToolContext ctx, DrawingDoc drw, ModelDoc2 doc, ModelDoc2 model, Args spec, bool dimxpert, string[] sheets,
            string firstSheet, List<string> steps, List<string> problems, Func<string, Dictionary<string, object>, string, Dictionary<string, object>> call,
            List<object> placed, List<object> notPlaced, List<Args> items)
        {
            try
            {
                drw.ActivateSheet(firstSheet);
                if (!NotesPresent(drw, spec)) GeneralNotes(drw, spec, steps, problems, call);
            }
            catch (Exception ex) { problems.Add("general notes: " + ex.Message); }
            var props = spec.Obj("properties");
            if (props != null && props.Raw.Count > 0 && model != null)
                call("set_custom_properties", new Dictionary<string, object> { { "document", model.GetTitle() }, { "properties", props.Raw } }, "title-block properties");
            var finish = items.Where(i => ItemKind(i) == "roughness").ToList();
            if (finish.Count > 0)
            {
                var r = call("drawing_dimension_plan", new Dictionary<string, object> { ["items"] = finish.Select(i => (object)i.Raw).ToList() }, "surface finish (" + finish.Count + " item(s))");
                if (r != null && r.TryGetValue("not_placed", out object missed) && missed is System.Collections.IEnumerable m)
                    foreach (object x in m) notPlaced.Add(x);
            }
            try
            {
                doc.Extension.CustomPropertyManager[""].Add3("RAVE_STATUS", (int)swCustomInfoType_e.swCustomInfoText, (spec.Str("status", null) ?? "DRAFT").ToUpperInvariant(), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            }
            catch { }
            if (!string.Equals(spec.Str("status", null) ?? "DRAFT", "RELEASE", StringComparison.OrdinalIgnoreCase))
                foreach (string sheet in sheets.Length > 0 ? sheets : new[] { firstSheet })
                {
                    try { drw.ActivateSheet(sheet); } catch { }
                    call("drawing_mark_draft", new Dictionary<string, object> { ["action"] = "mark", ["all_frames"] = true }, "DRAFT marking (" + sheet + ")");
                }
            try { drw.ActivateSheet(firstSheet); } catch { }
        }

        // A tool's answer as data: its text read as JSON, or null.
        private static object DataOf(ToolResult r)
        {
            string text = TextOf(r);
            try { return text != null && text.TrimStart().StartsWith("{") ? Json.ParseObject(text) : null; } catch { return null; }
        }

        private static string TextOf(ToolResult r)
        {
            return r.Content.Where(c => Equals(c["type"], "text")).Select(c => c["text"] as string).FirstOrDefault();
        }

        private sealed partial class StageRun
        {
            public Func<string, Dictionary<string, object>, string, Dictionary<string, object>> call;
            internal Dictionary<string, object> CallTool(string tool, Dictionary<string, object> args, string note) { return call(tool, args, note); }
            internal void EachSheet(Action<string> act) { ForEachSheet(act); }
            internal string KindOf(Args a) { return ItemKind(a); }
            internal bool InDerivedView(Args a) { return IsInDerivedView(a); }
        }

        // One sheet of a tidy: the second size of a feature goes.
        private sealed class SheetPass
        {
            public StageRun run;
            public string why;
            internal void Apply(string sheet) { RemoveDuplicateSizes(run.drw, why, run.problems, (t, args, note) => run.call(t, args, note), sheet); }
        }

        // Items whose faces no view could select, still waiting for a view or section.
        private sealed class RecoverScope
        {
            public StageRun owner;
            public MathUtility mu;
            public List<(Args, object, Face2)> left;
            internal string Label(int i) { return left[i].Item1.Str("feature", null) ?? FeatureKey(left[i].Item1); }
            internal (Args, object, Face2) Entry(int i) { return left[i]; }
        }

        // One not-placed report and the plan item it is about.
        private sealed class MissEntry
        {
            public IDictionary<string, object> dict;
            public string kind;
            public Args item;
            internal string Get(string key) { return dict.TryGetValue(key, out object v) && v != null ? Convert.ToString(v) : null; }
            internal bool MatchesItem(Args i) { return ItemKind(i) == kind && FeatureKey(i) == Get("feature"); }
            internal bool IsLocateEntity(string e) { return !string.IsNullOrWhiteSpace(e); }
            internal bool IsFaceEntity(string e) { return e != null && e.StartsWith("F"); }
        }

        private sealed class SectionPass
        {
            public RecoverScope scope;
            public HashSet<Args> again;
            internal bool IsAgain(Args i) { return again.Contains(i); }
        }

        // A view a section could be cut in: which waiting faces lie inside it, and where.
        private sealed class ViewCandidate
        {
            public SectionPass pass;
            public View view;
            internal double[] FaceExtent(((Args, object, Face2), int) x) { return pass.scope.owner.SheetBox(view, x.Item1.Item3); }
            internal bool FaceInView(((Args, object, Face2), int) x)
            {
                try { var o = Layout.Outline(view); return o != null && Layout.InsideRect(FaceExtent(x), o, 0.001); } catch { return false; }
            }
        }

        // Basic dimensions for the axes of position-toleranced holes and the profiled faces.
        private sealed class BasicScope
        {
            public StageRun run;
            public List<(double[], double[], double)> axes;
            public string docKey;
            public List<(string doc, string view, string name, double[] centre, double radius)> circleOrds;
            public List<double[]> profiled;
            public List<string> made;
            internal bool IsOfDocument((string doc, string view, string name, double[] centre, double radius) c) { return DrawingStageTool.IsOfDocument(c, docKey); }
            internal void DimensionSheet(string sheet)
            {
                MarkBasicDimensions(run.drw, x => x.Kind == "dimension" && !x.Hidden && x.Dim != null, d => d != null,
                    axes.Select(t => (origin: t.Item1, dir: t.Item2, radius: t.Item3)).ToList(), circleOrds, profiled, made);
            }
        }

        // The measuring direction of a non-nominal size and the flat faces near it.
        private sealed class DirectionScope
        {
            public double[] d;
            public double dl;
            public List<Face2> near;
            internal double Unit(double x) { return x / dl; }
            internal void Collect(Face2 f, int depth) { CollectNearPlanarFaces(f, depth, near); }
            internal bool Across((Face2 face, double[] normal, double[] plane) q) { return IsPlaneNormalAlong(q, d); }
            internal (Face2, double) Offset((Face2 face, double[] normal, double[] plane) q) { return PlaneOffsetMm(q, d); }
        }

        private struct ViewScope { public View v; }

        // A section or detail view without dimensions and what it cuts.
        private sealed class SectionScope
        {
            public StageRun run;
            public string name;
            public ModelDoc2 vModel;
            public double[] outline;
            internal bool IsOfView(Layout.Ann x) { return IsShownDimensionOf(x, name); }
            internal bool InOutline(Face2 f, ref ViewScope scope) { return FaceCentreInOutline(f, scope.v, outline); }
            internal string Register(Face2 f) { return run.runCtx.Entities.Register(vModel, f, "F"); }
        }
    }
}
