/*
 * Holds two SOLIDWORKS tools and one plane helper. SketchStyleTool finds a sketch, either by
 * feature name or as a drawing view's own sketch, and opens it for editing when needed. It then
 * filters the sketch's segments and either reports them or changes their colour, style, width,
 * construction state and layer, and it always closes a sketch it opened, even on failure.
 * DrawingLayersTool sends one action to code that shares the drawing's layer manager and the
 * arguments through local helper functions. Planes turns a plane name into a reference-plane
 * feature and selects it, or a face, as a sketch target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Sketch segment styling: colour, line style, width, construction state
    /// and drawing layer of a sketch's segments, or a read-only report of them. The
    /// segments are picked as all, construction, geometry or one type.</summary>
    internal sealed class SketchStyleTool : SwTool
    {
        /// <summary>
        /// Bit flags OR-ed into a drawing segment's LayerOverride for each property set here, so
        /// that property keeps its own value rather than the layer's; colour plus width gives 1 | 4
        /// = 5.
        /// </summary>
        private const int OverrideColor = 1;
        private const int OverrideStyle = 2;
        private const int OverrideWidth = 4;

        public override string Name { get { return "sketch_style"; } }
        public override string Description
        {
            get
            {
                return "Colour, line style, width and construction state of sketch geometry: "
                    + "a whole sketch (by name, in a part or an assembly) or a drawing view's "
                    + "own sketch (view). Pick which segments: all, construction, geometry, or "
                    + "one kind (lines, arcs, splines, ellipses). E.g. layout sketches blue, "
                    + "construction lines grey and phantom, a skeleton sketch thick. In a "
                    + "drawing, layer puts the segments on a drawing layer (drawing_layers). "
                    + "Read-only 'list' reports what the segments carry now.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    "sketch", S.Str("Sketch feature name (part / assembly, e.g. 'Sketch3')."),
                    "view", S.Str("Drawing: the view whose sketch to style (lines drawn in the view)."),
                    "segments", S.Str("Which segments (default all).", "all", "construction",
                        "geometry", "lines", "arcs", "splines", "ellipses"),
                    "color", Rgb.Schema,
                    "style", S.Str("Line style.", Rgb.StyleNames),
                    "width", S.Str("Line weight.", Rgb.WidthNames),
                    "construction", S.Bool("Make the segments construction (true) or regular geometry (false)."),
                    "points", S.Bool("Colour the sketch points too (default true when color is given)."),
                    "layer", S.Str("Drawing: put the segments on this layer."),
                    "list", S.Bool("Only report the segments' current colour/style/width."));
            }
        }

        /// <summary>
        /// Only list=true counts as a read; any call that can change segments is a modification.
        /// </summary>
        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            return a.Bool("list", false) ? ToolRisk.Read : ToolRisk.Modify;
        }

        /// <summary>
        /// Construction and geometry test the segment's construction flag; the four kinds compare
        /// its SOLIDWORKS segment type. "all" and any value not listed fall to the default and keep
        /// every segment.
        /// </summary>
        private static bool Wanted(SketchSegment s, string which)
        {
            switch (which)
            {
                case "construction": return s.ConstructionGeometry;
                case "geometry": return !s.ConstructionGeometry;
                // The cast binds the call to the interface's int-returning GetType, which gives
                // the segment kind, instead of System.Object.GetType.
                case "lines": return ((ISketchSegment)s).GetType() == (int)swSketchSegments_e.swSketchLINE;
                case "arcs": return ((ISketchSegment)s).GetType() == (int)swSketchSegments_e.swSketchARC;
                case "splines": return ((ISketchSegment)s).GetType() == (int)swSketchSegments_e.swSketchSPLINE;
                case "ellipses": return ((ISketchSegment)s).GetType() == (int)swSketchSegments_e.swSketchELLIPSE;
                default: return true;
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc = ctx.Doc;
            string which = a.Str("segments", "all");
            int? color = Rgb.Ref(a, "color");
            int? style = Rgb.Style(a, "style");
            int? width = Rgb.Width(a, "width");
            bool list = a.Bool("list", false);
            // Fails before the document is touched unless there is something to do. construction
            // and layer are checked by presence, so construction=false still counts as a request.
            if (!list && color == null && style == null && width == null && !a.Has("construction")
                && !a.Has("layer"))
            {
                throw new ToolException("Give color, style, width, construction or layer (or list=true).");
            }
            Sketch sketch;
            Feature feat = null;
            // Set only when this call opened the sketch, so the finally block closes just that
            // sketch. A sketch the user already had open stays open.
            bool editedIt = false;   // we opened it - put it back
            SketchManager sm = doc.SketchManager;
            DrawingDoc drawing = doc as DrawingDoc;
            // In a drawing the target is the named view's own sketch, and that view is made active
            // before its segments are read or changed.
            if (drawing != null)
            {
                View view = Dwg.Find(drawing, a.Str("view") ?? throw new ToolException("In a drawing give view (its name from get_drawing_info)."));
                sketch = view.GetSketch() as Sketch
                    ?? throw new ToolException("View '" + view.Name + "' has no sketch.");
                drawing.ActivateView(view.Name);
            }
            else
            {
                // layer is rejected for parts and assemblies before any sketch is opened.
                if (a.Has("layer")) throw new ToolException("Layers are a drawing feature; in a part or assembly use color/style/width.");
                feat = Tree.Find(doc, a.Str("sketch") ?? throw new ToolException("Give sketch (its name from get_feature_tree)."));
                // Only 2D (ProfileFeature) and 3D (3DProfileFeature) sketch features pass.
                if (feat.GetTypeName2() != "ProfileFeature" && feat.GetTypeName2() != "3DProfileFeature")
                {
                    throw new ToolException("'" + feat.Name + "' is not a sketch (" + feat.GetTypeName2() + ").");
                }
                Sketch open = sm.ActiveSketch;
                // Listing, or a sketch that is already open under this name, needs no editing
                // session. An open sketch is used as it is; otherwise, when listing, the sketch
                // comes straight from the feature.
                if (list || (open != null && ((Feature)open).Name == feat.Name))
                {
                    sketch = open != null && ((Feature)open).Name == feat.Name
                        ? open : (Sketch)feat.GetSpecificFeature2();
                }
                else
                {
                    // Only one sketch can be in edit mode, so a different open sketch stops the
                    // call instead of being closed behind the user's back.
                    if (open != null)
                    {
                        throw new ToolException("Sketch '" + ((Feature)open).Name + "' is open for editing - close it first.");
                    }
                    // Clearing first leaves the feature as the only selection, which EditSketch
                    // then opens. ActiveSketch afterwards is the sketch being edited.
                    doc.ClearSelection2(true);
                    if (!feat.Select2(false, 0)) throw new ToolException("Could not select '" + feat.Name + "'.");
                    doc.EditSketch();
                    sketch = sm.ActiveSketch ?? throw new ToolException("Could not open '" + feat.Name + "' for editing.");
                    editedIt = true;
                }
            }
            int changed = 0;
            List<object> segInfo = new List<object>();
            try
            {
                // A null segment array becomes empty, so an empty sketch hits the "No ...
                // segments" error. For example, segments="arcs" with no arcs gives "No arcs
                // segments in this sketch."
                object[] raw = sketch.GetSketchSegments() as object[] ?? new object[0];
                List<SketchSegment> segs = raw.OfType<SketchSegment>().Where(s => Wanted(s, which)).ToList();
                if (segs.Count == 0) throw new ToolException("No " + which + " segments in this sketch.");
                foreach (SketchSegment s in segs)
                {
                    if (list)
                    {
                        // The report stops at 60 entries, and continue skips all changes in list
                        // mode. The type text comes from the enum name with "swSketch" removed and
                        // is lower-cased, so swSketchLINE becomes "line". layer is reported only
                        // for drawings.
                        if (segInfo.Count < 60)
                        {
                            segInfo.Add(new Dictionary<string, object>
                            {
                                { "type", ((swSketchSegments_e)((ISketchSegment)s).GetType()).ToString().Replace("swSketch", "").ToLowerInvariant() },
                                { "construction", s.ConstructionGeometry },
                                { "color_rgb", Rgb.FromRef(s.Color) },
                                { "style", Rgb.StyleName(s.Style) },
                                { "width", Rgb.WidthName(s.Width) },
                                { "layer", doc is DrawingDoc ? s.Layer : null }
                            });
                        }
                        continue;
                    }
                    // Each property is applied only when its argument was given, so omitted ones
                    // keep their current values.
                    if (a.Has("construction")) s.ConstructionGeometry = a.Bool("construction", false);
                    if (a.Has("layer")) s.Layer = a.Str("layer");
                    int o = 0;
                    if (color != null) { s.Color = color.Value; o |= OverrideColor; }
                    if (style != null) { s.Style = style.Value; o |= OverrideStyle; }
                    if (width != null) { s.Width = width.Value; o |= OverrideWidth; }
                    // Override bits apply only in drawings. If setting them fails the segment is
                    // still styled and counted.
                    if (o != 0 && doc is DrawingDoc)
                    {
                        try { s.LayerOverride |= o; } catch { }
                    }
                    // Counts every filtered segment handled, including those where only
                    // construction or layer was set.
                    changed++;
                }
                // Points take the colour whenever color is given unless points=false. A point that
                // refuses the colour is skipped.
                if (!list && color != null && a.Bool("points", true))
                {
                    foreach (SketchPoint p in (sketch.GetSketchPoints2() as object[] ?? new object[0]).OfType<SketchPoint>())
                    {
                        try { p.Color = color.Value; } catch { }
                    }
                }
            }
            finally
            {
                // Runs on success and on exceptions alike. It exits the sketch this call opened,
                // so the model is never left in sketch edit mode.
                if (editedIt)
                {
                    doc.ClearSelection2(true);
                    sm.InsertSketch(true);
                }
            }
            // The reported name is the feature's name in a part or assembly, and the view name in
            // a drawing, where feat stays null.
            doc.GraphicsRedraw2();
            if (list)
            {
                return ToolResult.Data(new Dictionary<string, object> { { "segments", segInfo } });
            }
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "sketch", feat?.Name ?? a.Str("view") },
                { "segments_changed", changed },
                { "note", "Save the document to keep the style." }
            });
        }
    }

    /// <summary>Drawing layers: list, add, change, make current and delete layers,
    /// move annotations onto a layer, and restyle a view's model edges.</summary>
    internal sealed class DrawingLayersTool : SwTool
    {
        public override string Name { get { return "drawing_layers"; } }
        public override string Description
        {
            get
            {
                return "Layers of the active DRAWING: 'list' them; 'add' a layer (name, color, "
                    + "style, width, visible, printable) or change one with 'set'; 'current' "
                    + "makes new annotations go on a layer; 'delete'; 'move' annotations onto a "
                    + "layer - by name (from drawing_list_annotations, 'RD1@Drawing View2'), by "
                    + "kind (dimension, note, gtol, datum, ...) and/or one view; 'view_lines' "
                    + "gives a view's model edges a colour, style or width. Typical: a 'Hidden' "
                    + "layer not printed, construction / reference dimensions on their own "
                    + "colour, a customer layer.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action" },
                    "action", S.Str("What to do.", "list", "add", "set", "current", "delete", "move", "view_lines"),
                    "layer", S.Str("Layer name."),
                    "description", S.Str("add / set: layer description."),
                    "color", Rgb.Schema,
                    "style", S.Str("Line style.", Rgb.StyleNames),
                    "width", S.Str("Line weight.", Rgb.WidthNames),
                    "visible", S.Bool("add / set: shown (default true)."),
                    "printable", S.Bool("add / set: printed (default true)."),
                    "names", S.Arr(S.Str("Annotation name"), "move: annotation names from drawing_list_annotations ('RD1@Drawing View2' names one view's)."),
                    "kind", S.Str("move: every annotation of this kind (as drawing_list_annotations reports it)."),
                    "view", S.Str("move: only this view's annotations; view_lines: the view."));
            }
        }

        /// <summary>
        /// Only "list" is read-only; every other action, including a missing or unknown one, is
        /// treated as a modification.
        /// </summary>
        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            return (a.Str("action") == "list" ? ToolRisk.Read : ToolRisk.Modify);
        }

        /// <summary>
        /// The current flag compares names without regard to case, matching how the layer name
        /// arguments are treated elsewhere.
        /// </summary>
        private static Dictionary<string, object> Describe(Layer l, string current)
        {
            return new Dictionary<string, object>
            {
                { "name", l.Name },
                { "description", l.Description },
                { "color_rgb", Rgb.FromRef(l.Color) },
                { "style", Rgb.StyleName(l.Style) },
                { "width", Rgb.WidthName(l.Width) },
                { "visible", l.Visible },
                { "printable", l.Printable },
                { "current", string.Equals(l.Name, current, StringComparison.OrdinalIgnoreCase) }
            };
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc drawing = Dwg.Active(ctx);
            ModelDoc2 doc = (ModelDoc2)drawing;
            // All actions depend on the layer manager, so its absence fails before any action
            // runs.
            LayerMgr mgr = (doc.GetLayerManager() as LayerMgr)
                ?? throw new ToolException("This drawing has no layer manager.");

            // These local functions capture a and mgr, so each action shares the same arguments
            // and layer manager without passing them along.
            string Need()
            {
                return a.Str("layer") ?? throw new ToolException("Give layer (its name).");
            }

            // A missing layer gives an error that lists every layer name found, so the caller can
            // correct the name.
            Layer Must(string n)
            {
                return mgr.GetLayer(n) as Layer
                    ?? throw new ToolException("Layer '" + n + "' not found. Layers: " + string.Join(", ", Names(mgr)) + ".");
            }

            // Sets only what the arguments name. visible and printable change only when present,
            // so their true defaults never fire when they are absent.
            void Apply(Layer target)
            {
                int? newColor = Rgb.Ref(a, "color");
                if (newColor != null) target.Color = newColor.Value;
                int? newStyle = Rgb.Style(a, "style");
                if (newStyle != null) target.Style = newStyle.Value;
                int? newWidth = Rgb.Width(a, "width");
                if (newWidth != null) target.Width = newWidth.Value;
                if (a.Has("visible")) target.Visible = a.Bool("visible", true);
                if (a.Has("printable")) target.Printable = a.Bool("printable", true);
                if (a.Has("description")) target.Description = a.Str("description");
            }

            string action = a.ReqStr("action");
            switch (action)
            {
                case "list":
                {
                    // Names that do not resolve to a Layer are dropped, not reported.
                    string current = mgr.GetCurrentLayer();
                    List<object> layers = Names(mgr).Select(n => mgr.GetLayer(n) as Layer)
                        .Where(l => l != null).Select(l => (object)Describe(l, current)).ToList();
                    return ToolResult.Data(new Dictionary<string, object> { { "current", current }, { "layers", layers } });
                }
                case "add":
                {
                    string name = Need();
                    Layer existing = mgr.GetLayer(name) as Layer;
                    // add on an existing name updates that layer through Apply instead of failing.
                    if (existing != null)
                    {
                        Apply(existing);
                        return Done(doc, Describe(existing, mgr.GetCurrentLayer()), "existed - updated");
                    }
                    // Without arguments the new layer gets colour ref 0, style 0 and width 1, and
                    // is visible and printable. It is fetched again afterwards so the reply shows
                    // what SOLIDWORKS stored.
                    if (!drawing.CreateLayer2(name, a.Str("description", ""),
                            Rgb.Ref(a, "color") ?? 0, Rgb.Style(a, "style") ?? 0, Rgb.Width(a, "width") ?? 1,
                            a.Bool("visible", true), a.Bool("printable", true)))
                    {
                        throw new ToolException("SOLIDWORKS could not create layer '" + name + "'.");
                    }
                    return Done(doc, Describe(Must(name), mgr.GetCurrentLayer()), "added");
                }
                case "set":
                {
                    Layer l = Must(Need());
                    Apply(l);
                    return Done(doc, Describe(l, mgr.GetCurrentLayer()), "changed");
                }
                case "current":
                {
                    string name = Need();
                    Must(name);
                    // The drawing's SetCurrentLayer is tried first, and the manager's only when
                    // that returns false. The reply reports whatever the manager then says is
                    // current.
                    if (!drawing.SetCurrentLayer(name)) mgr.SetCurrentLayer(name);
                    return Done(doc, new Dictionary<string, object> { { "current", mgr.GetCurrentLayer() } }, "new annotations go on this layer");
                }
                case "delete":
                {
                    string name = Need();
                    Must(name);
                    // Must runs first so that a wrong name and a refused deletion give different
                    // errors.
                    if (!mgr.DeleteLayer(name)) throw new ToolException("SOLIDWORKS could not delete layer '" + name + "' (the current layer cannot be deleted).");
                    return Done(doc, new Dictionary<string, object> { { "deleted", name } }, "deleted");
                }
                case "move":
                {
                    string layer = Need();
                    Must(layer);
                    string view = a.Str("view");
                    string kind = a.Str("kind");
                    // "RD1@Drawing View2" becomes ("RD1", "Drawing View2"). A name without '@', or
                    // one starting with it, is kept whole and takes the view argument, where null
                    // means any view.
                    List<(string Name, string View)> wanted = a.StrList("names").Select(n =>
                    {
                        int at = n.IndexOf('@');
                        return at > 0 ? (Name: n.Substring(0, at).Trim(), View: n.Substring(at + 1).Trim()) : (Name: n.Trim(), View: view);
                    }).ToList();
                    // At least one filter is required, so move never matches every annotation in
                    // the drawing.
                    if (wanted.Count == 0 && kind == null && view == null)
                    {
                        throw new ToolException("Give names, kind and/or view.");
                    }
                    List<Layout.Ann> all = Layout.Annotations(drawing, false);
                    // When names are given, kind is ignored and the view is checked per name.
                    // Otherwise kind and view are ANDed, with null meaning no limit, and every
                    // comparison ignores case.
                    List<Layout.Ann> match = all.Where(x =>
                        wanted.Count > 0
                            ? wanted.Any(w => string.Equals(x.Name, w.Name, StringComparison.OrdinalIgnoreCase)
                                && (w.View == null || string.Equals(x.View, w.View, StringComparison.OrdinalIgnoreCase)))
                            : (kind == null || string.Equals(x.Kind, kind, StringComparison.OrdinalIgnoreCase))
                              && (view == null || string.Equals(x.View, view, StringComparison.OrdinalIgnoreCase))).ToList();
                    // Listing the distinct kinds present helps the caller pick a valid kind.
                    if (match.Count == 0) throw new ToolException("No annotation matches. Kinds here: " + string.Join(", ", all.Select(x => x.Kind).Distinct()) + ".");
                    int moved = 0;
                    foreach (Layout.Ann x in match)
                    {
                        // moved counts only assignments that succeeded, so a value below matched
                        // shows annotations that would not change layer.
                        try { x.A.Layer = layer; moved++; } catch { }
                    }
                    return Done(doc, new Dictionary<string, object> { { "layer", layer }, { "moved", moved }, { "matched", match.Count } }, "moved");
                }
                case "view_lines":
                {
                    // style stays a plain string here because SetLineStyle takes a style name,
                    // which StyleCommandName supplies rather than a numeric id.
                    View v = Dwg.Find(drawing, a.Str("view") ?? throw new ToolException("Give view."));
                    int? color = Rgb.Ref(a, "color");
                    string style = a.Str("style");
                    int? width = Rgb.Width(a, "width");
                    if (color == null && style == null && width == null) throw new ToolException("Give color, style or width.");
                    doc.ClearSelection2(true);
                    // SetLineColor, SetLineStyle and SetLineWidth act on the current selection, so
                    // the view must be the only selected item. The selection is cleared again
                    // afterwards.
                    if (!doc.Extension.SelectByID2(v.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                    {
                        throw new ToolException("Could not select view '" + v.Name + "'.");
                    }
                    if (color != null) drawing.SetLineColor(color.Value);
                    if (style != null)
                    {
                        Rgb.Style(a, "style");
                        drawing.SetLineStyle(StyleCommandName(style));
                    }
                    if (width != null) drawing.SetLineWidth(width.Value);
                    doc.ClearSelection2(true);
                    return Done(doc, new Dictionary<string, object> { { "view", v.Name } }, "view edges restyled (check with capture_views - SOLIDWORKS applies this to the selected view's edges)");
                }
                default:
                    throw new ToolException("Unknown action.");
            }
        }

        /// <summary>The segment-style ids SetLineStyle takes.</summary>
        private static string StyleCommandName(string s)
        {
            // Matching ignores case, and any unrecognised name falls back to "Solid". For example,
            // "chain_thick" gives "Thin/Thick Chain" and "hidden" gives "Dashed".
            switch (s.ToLowerInvariant())
            {
                case "continuous": return "Solid";
                case "hidden": return "Dashed";
                case "phantom": return "Phantom";
                case "chain": return "Chain";
                case "center": return "Center";
                case "stitch": return "Stitch";
                case "chain_thick": return "Thin/Thick Chain";
                default: return "Solid";
            }
        }

        private static IEnumerable<string> Names(LayerMgr mgr)
        {
            // The list may come back as object[] or string[], and each is handled. A null from
            // both gives an empty sequence.
            object[] raw = mgr.GetLayerList() as object[];
            return raw != null ? raw.Select(o => Convert.ToString(o)) : ((mgr.GetLayerList() as string[]) ?? new string[0]);
        }

        /// <summary>
        /// Changes the caller's dictionary in place, adding result and note, after redrawing.
        /// </summary>
        private static ToolResult Done(ModelDoc2 doc, Dictionary<string, object> d, string what)
        {
            doc.GraphicsRedraw2();
            d["result"] = what;
            d["note"] = "Save the drawing to keep it.";
            return ToolResult.Data(d);
        }
    }

    /// <summary>Where a plane comes from. Front / Top / Right are looked up as the
    /// in-context standard plane, then by their standard feature name, then as the
    /// first, second or third top-level reference plane; any other name must be a
    /// reference plane feature.</summary>
    internal static class Planes
    {
        /// <summary>
        /// Matched by index to StandardNames, so "top" at index 1 goes with "Top Plane".
        /// </summary>
        private static readonly string[] Standard = { "front", "top", "right" };
        private static readonly string[] StandardNames = { "Front Plane", "Top Plane", "Right Plane" };

        public static Feature Find(ModelDoc2 doc, string name)
        {
            // Input is trimmed, lower-cased and stripped of " plane". "Front Plane" becomes
            // "front" (index 0), while "Plane1" gives -1 and skips to the general lookup.
            int which = System.Array.IndexOf(Standard, name.Trim().ToLowerInvariant().Replace(" plane", ""));
            if (which >= 0)
            {
                // Fallbacks in order: the in-context standard plane, the feature with the standard
                // name if it is a RefPlane, then the k-th top-level RefPlane. For example, "right"
                // takes the third one. If all three fail, the code still falls through to the
                // lookup by the name as given.
                Feature rebuilt = InContext.StandardPlane(doc, which, StandardNames[which]);
                if (rebuilt != null) return rebuilt;
                Feature any = Tree.ByName(doc, StandardNames[which]);
                if (any != null && any.GetTypeName2() == "RefPlane") return any;
                Feature kth = Tree.TopLevel(doc)
                    .Where(f => f.GetTypeName2() == "RefPlane")
                    .Skip(which).FirstOrDefault();
                if (kth != null) return kth;
            }
            Feature f2 = Tree.Find(doc, name);
            // A name that resolves to a feature of any other type is refused, so callers always
            // get a RefPlane.
            if (f2.GetTypeName2() != "RefPlane") throw new ToolException("'" + name + "' is not a plane.");
            return f2;
        }

        /// <summary>The sketch's target into the selection: a face id, a face matched
        /// by the 'face' selector, or a plane.</summary>
        public static void SelectTarget(ToolContext ctx, ModelDoc2 doc, Args a,
            string planeKey = "plane", string faceKey = "face_id")
        {
            // Clearing first makes the chosen entity the sketch's only target. The checks run in
            // order: face id, then the 'face' selector, then plane.
            doc.ClearSelection2(true);
            if (!string.IsNullOrWhiteSpace(a.Str(faceKey)))
            {
                ctx.Entities.Select(doc, new[] { a.Str(faceKey) }, false);
                return;
            }
            // The 'face' selector object is read only under the default face key, so callers with
            // another key use just that id or the plane.
            if (faceKey == "face_id")
            {
                Args pick = a.Obj("face");
                if (pick != null)
                {
                    Face2 chosen = Feat.LargestFace(doc, pick);
                    if (!((Entity)chosen).Select4(false, null)) throw new ToolException("Could not select the face the 'face' selector matched.");
                    return;
                }
            }
            if (a.Has(planeKey))
            {
                if (!Find(doc, a.Str(planeKey)).Select2(false, 0)) throw new ToolException("Could not select plane '" + a.Str(planeKey) + "'.");
                return;
            }
            throw new ToolException("Provide '" + planeKey + "' (front/top/right or a plane name) or '" + faceKey + "'.");
        }
    }
}
