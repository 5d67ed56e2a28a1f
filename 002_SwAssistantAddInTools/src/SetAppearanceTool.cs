/*
 * Turns a colour name or an [r,g,b] triple plus an optional transparency into a nine-value
 * material array, then applies it to one target chosen from the active document's type and the
 * arguments. In an assembly the target is a named component, and face arguments are refused there.
 * In a part, a feature name wins over face ids or the face selector, which in turn win over the
 * whole part. The view is then redrawn, and the result reports the rounded RGB and what was
 * coloured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools;

/// Colour a part or features of it (RGB floats 0-1, then AMBIENT, DIFFUSE, SPECULAR, SHININESS, TRANSPARENCY, EMISSION).
/// Part-level = ModelDoc2.MaterialPropertyValues; a face = Face2.MaterialPropertyValues; features and components = SetMaterialPropertyValues2.
internal sealed class SetAppearanceTool : SwTool
{
    public override string Name => "set_appearance";

    public override string Description =>
        "Colour a part or parts of it. In a part: the whole part (default), the faces of a feature ('feature'), or faces by id / by the 'faces' "
        + "selector (geometry, no ids needed - e.g. the face looking towards +z). In an assembly: a whole component ('component') - the colour belongs "
        + "to that instance, so one part file can be reused in different colours (a single face of one instance cannot be coloured from the assembly: "
        + "colour faces in the part file, or use a separate small part). color is a name (red, orange, yellow, green, blue, white, black, grey, ...) or [r,g,b] 0-255.";

    public override Dictionary<string, object> Schema => S.Obj(new[] { "color" },
        ("color", new Dictionary<string, object?> { ["description"] = "A colour name or [r,g,b] with 0-255 each.",
            ["anyOf"] = new object[] { new Dictionary<string, object?> { ["type"] = "string" }, S.Arr(S.Num(""), "r, g, b") } }),
        ("component", S.Str("Assembly: the component (instance name, e.g. 'Corner-3') to colour.")),
        ("feature", S.Str("Part: colour the faces this feature made (feature name).")),
        ("face_ids", S.Arr(S.Str("Face id"), "Part: faces by id.")),
        Feat.FaceSelector,
        ("transparency", S.Num("0 (opaque, default) to 1 (invisible).")));

    /// <summary>
    /// Lookup ignores case, so 'Red' and 'RED' both match; grey and gray map to the same triple,
    /// and both keys appear in the unknown-colour message.
    /// </summary>
    private static readonly Dictionary<string, int[]> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = new[] { 200, 20, 20 }, ["orange"] = new[] { 255, 120, 0 }, ["yellow"] = new[] { 255, 213, 0 },
        ["green"] = new[] { 0, 155, 72 }, ["blue"] = new[] { 0, 70, 173 }, ["white"] = new[] { 255, 255, 255 },
        ["black"] = new[] { 20, 20, 20 }, ["grey"] = new[] { 128, 128, 128 }, ["gray"] = new[] { 128, 128, 128 },
        ["silver"] = new[] { 192, 192, 192 }, ["purple"] = new[] { 128, 0, 128 }, ["brown"] = new[] { 120, 72, 30 },
        ["cyan"] = new[] { 0, 180, 200 }, ["pink"] = new[] { 255, 105, 180 }
    };

    private static double[] Values(Args a)
    {
        int[] rgb;
        // A string colour is looked up by its trimmed name; any other value, including a number
        // list, goes to the vector branch.
        if (a.Raw.TryGetValue("color", out object? c) && c is string name)
            rgb = Names.TryGetValue(name.Trim(), out int[]? known)
                ? known
                : throw new ToolException("Unknown colour '" + name + "'. Use one of: " + string.Join(", ", Names.Keys.Distinct()) + ", or [r,g,b].");
        else
        {
            // When Vec returns null, for example because no usable colour was given, the call
            // stops here.
            double[] vec = a.Vec("color") ?? throw new ToolException("color is a name or [r,g,b].");
            // The range is checked before rounding, so 255.4 is refused even though it would round
            // to 255.
            if (vec.Length != 3 || vec.Any(v => v < 0 || v > 255)) throw new ToolException("color [r,g,b] needs three numbers from 0 to 255.");
            // For example, [12.6, 0, 255] becomes [13, 0, 255].
            rgb = vec.Select(v => (int)Math.Round(v)).ToArray();
        }
        // Transparency defaults to 0 and is clamped into [0,1], so 1.5 becomes 1 and -0.2 becomes
        // 0.
        double alpha = Math.Max(0, Math.Min(1, a.Num("transparency", 0)));
        // The channels are divided by 255; orange (255,120,0) gives 1.0, about 0.471 and 0.0. The
        // fixed 1, 1, 0.5, 0.3 and the trailing 0 fill the remaining slots in the order the class
        // comment gives, with the clamped transparency in the eighth slot.
        return new[] { rgb[0] / 255.0, rgb[1] / 255.0, rgb[2] / 255.0, 1, 1, 0.5, 0.3, alpha, 0 };
    }

    public override ToolResult Execute(ToolContext ctx, Args a)
    {
        ModelDoc2 doc = ctx.Doc;
        double[] values = Values(a);
        // Converts the normalised values back to 0-255, so 120/255 rounds back to 120 and the
        // reported colour matches the input after its own rounding.
        var result = new Dictionary<string, object?> { ["color_rgb"] = new[] { (int)Math.Round(values[0] * 255), (int)Math.Round(values[1] * 255), (int)Math.Round(values[2] * 255) } };
        if (doc is AssemblyDoc asm)
        {
            string target = a.Str("component") ?? throw new ToolException("In an assembly give the component to colour (its instance name from list_components).");
            Component2 comp = Asm.Find(asm, target);
            // This check runs after the component lookup, so a face request is rejected even when
            // the component name is valid.
            if (a.Obj("faces") != null || a.StrList("face_ids").Count > 0)
                throw new ToolException("A single FACE of one instance cannot be coloured from the assembly. Colour the faces in the part file (every instance "
                    + "then shows them), or colour the whole component here, or give the coloured surface its own small part (e.g. a sticker) and colour each instance of it as a component.");
            // Applies the values to this configuration only and passes no configuration-name list.
            comp.SetMaterialPropertyValues2(values, (int)swInConfigurationOpts_e.swThisConfiguration, null);
            result["component"] = comp.Name2;
        }
        else if (doc is PartDoc)
        {
            // A feature name takes priority: any face ids or face selector given alongside it are
            // ignored.
            if (a.Has("feature"))
            {
                Feature feature = Tree.Find(doc, a.Str("feature")!);
                feature.SetMaterialPropertyValues2(values, (int)swInConfigurationOpts_e.swThisConfiguration, null);
                result["feature"] = feature.Name;
            }
            else if (a.StrList("face_ids").Count > 0 || a.Obj("faces") != null)
            {
                var faces = Feat.Faces(ctx, doc, a, true);
                // Every face gets the same array; the reported count is the number of faces
                // returned by Feat.Faces.
                foreach (Face2 face in faces) face.MaterialPropertyValues = values;
                result["faces_coloured"] = faces.Count;
            }
            else
            {
                // When no target argument is given, the colour goes on the whole part document.
                doc.MaterialPropertyValues = values;
                result["part"] = doc.GetTitle();
            }
        }
        else
            throw new ToolException("set_appearance works in a part or an assembly.");
        // Redraws so the change shows at once; nothing is saved here, hence the note in the
        // result.
        doc.GraphicsRedraw2();
        result["note"] = "Save the document to keep the colour.";
        return ToolResult.Data(result);
    }
}
