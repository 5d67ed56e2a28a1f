using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{

#if LEFT_OUT_OF_BUILD // another version of DrawingHoleCalloutTool; the built one is in Tasks.cs
// --------------- hole callout (Ø / thread / depth / nX) --------------------
internal sealed class DrawingHoleCalloutTool : SwTool
{
    public override string Name => "drawing_add_hole_callout";
    public override string Description =>
        "Add a hole callout (size, depth, thread, counterbore/countersink, 'nX' for patterns) to a circular hole "
        + "edge in a drawing view.";

    public override Dictionary<string, object> Schema => S.Obj(
        new[] { "view", "edge_id", "position_mm" },
        ("view", S.Str("Drawing view where the hole shows as a circle.")),
        ("edge_id", S.Str("Circular model edge id of the hole (find_entities on the model).")),
        ("position_mm", S.Arr(S.Num(), "Callout text position [x,y] on the sheet (mm).")));

    public override ToolResult Execute(ToolContext ctx, Args a)
    {
        var d = Dwg.Active(ctx);
        var m = (ModelDoc2)d;
        // Resolve the view before touching the selection, so an unknown view name fails with the
        // caller's selection left unchanged.
        var v = Dwg.Find(d, a.ReqStr("view"));
        // The callout is built from whatever is selected, so stale selections must go before the
        // edge is picked.
        m.ClearSelection2(true);
        Dwg.SelectInView(ctx, d, v, new[] { a.ReqStr("edge_id") }, false);
        var pos = Dwg.Pos(a, "position_mm");
        // A null result means SOLIDWORKS rejected the selection, typically an edge not seen as a
        // circle in this view.
        var dim = d.AddHoleCallout2(pos[0], pos[1], 0) as DisplayDimension
            ?? throw new ToolException(
                "SOLIDWORKS could not add a hole callout here (select the hole's circular edge in a view where "
                + "it is a circle).");
        // Clear again so the edge selection does not leak into the next tool call.
        m.ClearSelection2(true);
        m.GraphicsRedraw2();
        return ToolResult.Data(new Dictionary<string, object>
        {
            ["callout"] = ((Annotation)dim.GetAnnotation()).GetName(),
            ["text"] = dim.GetText(0),
            ["view"] = v.GetName2(),
        });
    }
}
#endif

// ------------------------- centerlines & center marks ----------------------
internal sealed class DrawingCenterlinesTool : SwTool
{
    public override string Name => "drawing_add_centerlines";
    public override string Description =>
        "Center marks and centerlines: automatic center marks on holes/fillets/slots in a view, and centerlines on "
        + "cylindrical faces (bores, bosses, revolved parts) shown from the side. Required before dimensioning to "
        + "hole centers.";

    public override Dictionary<string, object> Schema => S.Obj(
        new[] { "view" },
        ("view", S.Str("Drawing view.")),
        ("center_marks", S.Bool("Auto center marks on holes, fillets and slots (default true).")),
        ("face_ids", S.Arr(S.Str("id"), "Cylindrical model faces that get a centerline in this view.")));

    public override ToolResult Execute(ToolContext ctx, Args a)
    {
        var d = Dwg.Active(ctx);
        var m = (ModelDoc2)d;
        var v = Dwg.Find(d, a.ReqStr("view"));
        var data = new Dictionary<string, object> { ["view"] = v.GetName2() };
        if (a.Bool("center_marks", true))
        {
            // The count is read before and after insertion, so the reported number covers only
            // marks added by this call.
            int before = v.GetCenterMarkCount();
            // Center marks go to the selected view, so this view is selected alone first.
            m.ClearSelection2(true);
            m.Extension.SelectByID2(v.GetName2(), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
            // Bit flags combined into one mask; 7 requests all three feature kinds at once.
            int kinds = 7; // holes | fillets | slots
            // Sizes here are in meters, the API's unit, so 0.0025 is 2.5 mm and 0.0005 is 0.5 mm.
            d.AutoInsertCenterMarks2(kinds, 0, true, true, true, 0.0025, 0.0005, true, false, 0);
            data["center_marks_added"] = v.GetCenterMarkCount() - before;
        }
        int lines = 0;
        foreach (var fid in a.StrList("face_ids"))
        {
            // Each face is selected alone, because a centerline is inserted for the current
            // selection.
            m.ClearSelection2(true);
            Dwg.SelectInView(ctx, d, v, new[] { fid }, false);
            // A null return skips the face without failing, so centerlines_added counts only
            // successful inserts.
            if (d.InsertCenterLine2() != null) lines++;
        }
        m.ClearSelection2(true);
        m.GraphicsRedraw2();
        data["centerlines_added"] = lines;
        return ToolResult.Data(data);
    }
}
}
