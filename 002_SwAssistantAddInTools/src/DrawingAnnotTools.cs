using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{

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
