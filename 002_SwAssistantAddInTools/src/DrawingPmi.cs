/*
 * Provides two tools for the active drawing. The PMI tool needs a non-blank review basis. It
 * counts annotations, inserts model annotations, rebuilds, then reports the before and after
 * counts with each annotation's attached features. The review packet walks up to 12 sheets. On
 * each one it runs the drawing checker on annotations gathered once, parses the checker's JSON
 * text, and captures one screenshot. A finally block then returns to the sheet that was active at
 * the start.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingPmiTool : SwTool
    {
        public override string Name { get { return "drawing_import_pmi"; } }
        public override string Description { get { return "Import supported reviewed model tolerance annotations, datums and GTOLs and return actual drawing associations. SOLIDWORKS 2022 may not transfer DimXpert PMI through this API: zero imported items remains unverified. Use reviewed direct annotations for missing PMI."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "review_basis" }, S.P("review_basis", S.Str("Which model PMI/datums/tolerances were verified against assembly function and engineer answers.")));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // A blank or whitespace basis is rejected before the drawing is touched.
            if (string.IsNullOrWhiteSpace(a.ReqStr("review_basis"))) { throw new ToolException("Review the model PMI before transfer."); }
            var d = Dwg.Active(ctx);
            // The count is taken before insertion so the status can compare. For example, 10
            // before and 13 after gives transferred_requires_verification, while equal or lower
            // counts give the unverified status.
            int before = Layout.Annotations(d).Count;
            const int annotationTypes = 17825826;
            // When the call returns null or a non-array, roots_requested reports 0.
            var roots = d.InsertModelAnnotations3(0, annotationTypes, true, false, false, false) as object[];
            ((ModelDoc2)d).ForceRebuild3(false);
            var after = Layout.Annotations(d);
            return ToolResult.Data(new { annotations_before = before, annotations_after = after.Count, roots_requested = roots != null ? roots.Length : 0,
                                         import_unmistakably_no_op = false, status = after.Count > before ? "transferred_requires_verification" : "no_new_annotations_transfer_unverified",
                                         items = after.Select(x => new { x.Name, x.View, x.Kind, x.Text, attached_features = ManufacturingRequirements.AttachedFeatures(x) }),
                                         next_step = "Verify every planned requirement and expected frame/value. Add direct annotations for missing/unsupported PMI; register drawing_set_requirements and run drawing_check." });
        }
    }
    internal sealed class DrawingReviewPacketTool : ReadTool
    {
        public override string Name { get { return "drawing_review_packet"; } }
        public override string Description { get { return "Collect deterministic checks and labelled screenshots for every sheet in the active drawing (up to 12). Restores the current sheet. Missing evidence is incomplete, never a pass."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None);
            }
        }
        
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var d = Dwg.Active(ctx);
            string original = ((Sheet)d.GetCurrentSheet()).GetName();
            var sheets = d.GetSheetNames() as string[] ?? new string[0];
            // Clean starts false when there are no sheets or more than 12, so such a drawing never
            // reports clean.
            var sheetsOut = new List<object>(); var content = new ToolResult(); bool clean = sheets.Length > 0 && sheets.Length <= 12; int withImages = 0;
            // The save flag is read first, so dirty_state_changed is true only for a drawing that
            // went from saved to unsaved here.
            bool wasDirty = ((ModelDoc2)d).GetSaveFlag();
            try
            {
                // Annotations for every sheet are collected once and reused by each sheet's check.
                var annotations = Layout.AllSheets(d);
                foreach (var sheetName in sheets.Take(12))
                {
                    // A sheet that cannot be activated aborts the packet, but the finally block
                    // still restores the original sheet.
                    if (!d.ActivateSheet(sheetName)) { throw new ToolException("Cannot activate sheet: " + sheetName); }
                    var check = new DrawingCheckTool().CheckSheet(ctx, new Args(new Dictionary<string, object>()), annotations.Annotations, annotations.Model, annotations.ViewModels);
                    // The check result must contain a text item holding JSON, otherwise First
                    // throws.
                    var report = Json.ParseObject((string)check.Content.First(c => (string)c["type"] == "text")["text"]);
                    // A missing or non-boolean clean value counts as not clean, and once false it
                    // stays false.
                    clean = clean && !check.IsError && report.TryGetValue("clean", out object cleanValue) && cleanValue is bool isClean && isClean;
                    var views = new CaptureViewsTool().Execute(ctx, new Args(new Dictionary<string, object>{ ["views"] = new object[]{ "current" }, ["max_size_px"] = 1568 }));
                    content.AddText("DRAWING SHEET: " + sheetName);
                    content.Content.AddRange(views.Content.Where(c => (string)c["type"] == "image"));
                    int images = views.Content.Count(c => (string)c["type"] == "image");
                    // A sheet counts as captured only with exactly one image and no error.
                    if (!views.IsError && images == 1) { withImages++; }
                    sheetsOut.Add(new { sheet = sheetName, report, images_captured = images == 1 });
                }
            }
            finally { d.ActivateSheet(original); }
            // The sheets_checked value counts all sheets, but at most 12 are captured. For
            // example, 15 sheets with 12 captured gives screenshots_complete false.
            var result = ToolResult.Data(new { clean, issues = clean ? 0 : 1, sheets_checked = sheets.Length, sheets_captured = withImages, screenshots_complete = sheets.Length > 0 && withImages == sheets.Length, per_sheet = sheetsOut, dirty_state_changed = !wasDirty && ((ModelDoc2)d).GetSaveFlag(), limitation_notice = "Sheet checks use the current deterministic checker. Review all sheets; enlarge dense details before passing." });
            // The labels and images follow the data item, in sheet order.
            result.Content.AddRange(content.Content);
            return result;
        }
    }
}
