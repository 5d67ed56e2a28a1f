/*
 * Drills round holes by building one sketch of equal circles and cutting it with an extrude,
 * retrying once in the opposite direction if the first cut yields nothing. Execute builds the
 * arguments in order. It fills in a default coordinate space, copies the arguments for
 * SketchOps.Create with a derived sketch name, and adds one circle per center. It then passes the
 * sketch name from the creation result to Feat.Extrude and hands the feature plus a summary
 * dictionary to Feat.Finish.
 */
using System.Collections.Generic;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class AddHolesTool : SwTool
    {
        public override string Name { get { return "add_holes"; } }
        public override string Description { get { return "Drill simple round holes: sketches circles on a face/plane and cuts them. Centers in the chosen coordinate space (see create_sketch). Use through_all for through-holes. If nothing is cut, retry with reverse=true."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "centers", "diameter_mm" },
                    ("face_id", S.Str("Planar face to drill from.")),
                    Feat.SketchFaceSelector,
                    ("plane", S.Str("Or a plane: front/top/right/name.")),
                    ("coordinates", S.Str("Point space (default 'model' for faces, 'sketch' for planes).", "sketch", "model")),
                    ("centers", S.Arr(S.Arr(S.Num(""), "point"), "Hole centers.")),
                    ("diameter_mm", S.Num("Hole diameter.")),
                    ("depth_mm", S.Num("Blind depth (ignored with through_all).")),
                    ("through_all", S.Bool("Cut through everything (default true).")),
                    ("reverse", S.Bool("Flip cut direction.")),
                    ("name", S.Str("Name for the cut feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            // The default is set on a.Raw before the copy below, so the sketch arguments inherit
            // it. With no face_id (missing or blank) and no 'face' object, centers are read in
            // 'sketch' space; with either one present, they are read in 'model' space.
            if (!a.Has("coordinates")) a.Raw["coordinates"] = string.IsNullOrWhiteSpace(a.Str("face_id")) && a.Obj("face") == null ? "sketch" : "model";
            double diameter = a.ReqNum("diameter_mm");

            // A separate dictionary lets the sketch get a different name from the cut without
            // changing a; it is a shallow copy, so nested values such as the centers list are
            // shared.
            var sketchArgs = new Args(new Dictionary<string, object>(a.Raw));
            sketchArgs.Raw.Remove("name");
            // For name 'Holes' the sketch is called 'Holes_Sketch'; with no name the key stays
            // absent and the sketch is left unnamed here.
            if (a.Has("name")) sketchArgs.Raw["name"] = a.Str("name") + "_Sketch";

            var created = SketchOps.Create(ctx, doc, sketchArgs, (b) =>
            {
                // Only the first circle is added with dimension=true; for three centers the second
                // and third are added with false.
                bool dim = true;
                foreach (var center in a.List("centers"))
                {
                    b.Add(new Args(new Dictionary<string, object>
                    {
                        ["type"] = "circle",
                        ["center"] = center,
                        ["diameter"] = diameter,
                        ["dimension"] = dim
                    }));
                    dim = false;
                }
            });

            // through_all defaults to true, and the blind depth, defaulting to 10, only counts
            // when through_all is false.
            var cutArgs = new Args(new Dictionary<string, object>
            {
                ["end_condition"] = a.Bool("through_all", true) ? "through_all" : "blind",
                ["depth_mm"] = a.Num("depth_mm", 10),
                ["reverse"] = a.Bool("reverse", false)
            });

            var feature = Feat.Extrude(doc, (string)created["sketch"], cut: true, a: cutArgs);
            // holes is the number of entries in centers, reported whether or not each circle
            // actually removed material.
            var data = new Dictionary<string, object>
            {
                ["sketch"] = created["sketch"],
                ["holes"] = a.List("centers").Count
            };
            // A null feature is taken as a cut that missed the body, so the same arguments are
            // retried with reverse inverted; if that works, the note tells the caller the
            // direction was flipped.
            if (feature == null)
            {
                cutArgs.Raw["reverse"] = !a.Bool("reverse", false);
                feature = Feat.Extrude(doc, (string)created["sketch"], cut: true, a: cutArgs);
                if (feature != null) data["note"] = "The cut missed the body in the requested direction - it was cut the other way.";
            }
            // The sketch is not removed here, so after this error it stays in the document.
            if (feature == null) throw new ToolException(string.Format("Sketch '{0}' was created but the cut failed in both directions - check that the centres lie on the body.", created["sketch"]));
            return ToolResult.Data(Feat.Finish(doc, feature, a, data));
        }
    }
}
