/*
 * Three drawing tools share the Dwg, Layout and DrawingRef helpers. drawing_compare reads a
 * reference drawing once, reads each target drawing in turn, and diffs each target against the
 * reference; it then closes a temporarily opened reference and reactivates the previously active
 * document. drawing_dimension_chain dimensions several entities from one origin in a view, either
 * as one ordinate dimension extended entity by entity or as separate baseline dimensions
 * re-stacked by length. drawing_review_packet walks up to twelve sheets, checking each sheet
 * before capturing it and its zoomed tiles, and restores the original sheet in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using static SwAssistant.AddIn.Tools.S;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools {
  /// <summary>
  /// Deterministically compare drawings against a REFERENCE drawing - the one described as
  /// "that drawing" in chat: its sheets, sheet format, projection, views (type, orientation),
  /// dimensions and annotations per view, notes and title-block fields. The comparison and
  /// its verdict (clean = no differences) are the machine-readable answer to "does this
  /// drawing match that drawing?".
  /// </summary>
  internal sealed class DrawingCompareTool : ReadTool {
    public override string Name { get { return "drawing_compare"; } }

    public override string Description {
      get {
        return "Compare drawings with a REFERENCE drawing (no AI): sheets, sheet format, " +
               "projection, views (type, orientation), number and kind of dimensions per " +
               "view, notes, title-block fields - and what is broken in each (dangling " +
               "annotations, views or annotations off the sheet). clean = the drawing is " +
               "the reference's own layout and scheme for its part. This, not " +
               "drawing_check, is the test for a drawing made with drawing_duplicate.";
      }
    }
    public override Dictionary<string, object> Schema { get {
      return S.Obj(new[] { "reference" },
        P("reference", S.Str("The reference drawing: title or path of an open drawing, or the path of a saved .SLDDRW.")),
        P("drawings", S.Arr(S.Str("Title or path"), "The drawings to compare (open titles or paths; default: the active drawing).")));
    } }

    /// <summary>
    /// The reference is read once and reused for every target. If it had to be opened just for this
    /// call, refTemp asks for it to be closed at the end. Each target's failure is caught per
    /// drawing, so one bad title yields an error entry rather than aborting the whole comparison.
    /// </summary>
    public override ToolResult Execute(ToolContext ctx, Args a) {
      var active = ctx.App.ActiveDoc as ModelDoc2;
      bool refTemp;
      var refDrw = DrawingRef.Drawing(ctx, a.ReqStr("reference"), out refTemp);
      var refer = DrawingRef.WithActive(ctx, (ModelDoc2)refDrw, () => DrawingRef.Read(refDrw));
      var wanted = a.StrList("drawings");
      var drawings = new List<object>();
      var clean = true;
      var errors = 0;
      // With no drawings named, a single null entry stands for the active drawing. The null
      // selects the active-document branch below and is reported as "(active)" if it fails.
      foreach (var title in wanted.Count > 0 ? wanted : new List<string> { null }) {
        try {
          DrawingDoc drw;
          if (title != null) { bool temp; drw = DrawingRef.Drawing(ctx, title, out temp); }
          else drw = active as DrawingDoc ?? throw new ToolException("The active document is not a drawing - name the drawings to compare.");
          // Matching either the same document object or the same path case-insensitively catches
          // the reference reached both by title and by file path. The ToolException turns it into
          // an error entry for that drawing.
          if (drw == refDrw || String.Equals(((ModelDoc2)drw).GetPathName(), refer.Path, StringComparison.OrdinalIgnoreCase))
            throw new ToolException("This is the reference itself.");
          var read = DrawingRef.WithActive(ctx, (ModelDoc2)drw, () => DrawingRef.Read(drw));
          var diffs = DrawingRef.Compare(refer, read);
          // Only differences with severity "error" decide the verdict; others are still listed
          // under "differences". For example, 2 errors and 3 warnings give unclean 2,
          // same_as_reference false and errors increased by 2.
          int unclean = diffs.Count(x => x.Severity == "error");
          errors += unclean;
          clean &= unclean == 0;
          drawings.Add(new Dictionary<string, object> {
            { "drawing", read.Title },
            { "path", read.Path },
            { "model", String.Join("; ", read.Models.Select(Path.GetFileName)) },
            { "same_as_reference", unclean == 0 },
            { "unsaved_changes", ((ModelDoc2)drw).GetSaveFlag() },
            { "sheets", read.Sheets.Count },
            { "views", read.Sheets.Sum(s => s.Views.Count) },
            { "dimensions", read.Sheets.Sum(s => s.Views.Sum(v => v.Anns.Count(x => x.Kind.StartsWith("dimension") && !x.Hidden))) },
            { "differences", DrawingRef.Wire(diffs) },
          });
        } catch (ToolException e) {
          // A drawing that could not be read counts as exactly one error and makes the overall
          // result unclean, but the loop moves on to the next drawing.
          clean = false; errors++;
          drawings.Add(new Dictionary<string, object> { { "drawing", title ?? "(active)" }, { "same_as_reference", false }, { "error", e.Message } });
        }
      }
      // Closing and reactivation failures are swallowed so the comparison result is still
      // returned. Reactivation is needed because reading goes through WithActive with other
      // documents.
      if (refTemp) { try { ctx.App.CloseDoc(((ModelDoc2)refDrw).GetTitle()); } catch { } }
      if (active != null) { try { Files.Activate(ctx.App, active); } catch { } }
      // The summary counts dimensions by the same rule as each drawing's entry (kind starting with
      // "dimension", not hidden), so the two counts can be compared directly.
      return ToolResult.Data(new Dictionary<string, object> {
        { "clean", clean }, { "errors", errors }, { "reference", refer.Path },
        { "reference_summary", new Dictionary<string, object> {
          { "sheets", refer.Sheets.Count },
          { "views", refer.Sheets.Sum(s => s.Views.Count) },
          { "dimensions", refer.Sheets.Sum(s => s.Views.Sum(v => v.Anns.Count(x => x.Kind.StartsWith("dimension") && !x.Hidden))) },
          { "sheet_format", String.Join("; ", refer.Sheets.Select(s => Path.GetFileName(s.Format)).Distinct()) },
        } },
        { "drawings", drawings }
      });
    }
  }

  /// <summary>
  /// Dimension a set of drawing entities all from one origin edge/vertex. style=baseline
  /// stacks one dimension per entity away from the view; style=ordinate places an ordinate
  /// dimension per entity (0 at the origin, along the reading direction).
  /// </summary>
  internal sealed class DrawingDimensionChainTool : SwTool {
    public override string Name { get { return "drawing_dimension_chain"; } }

    public override string Description {
      get {
        return "Dimension several features FROM ONE ORIGIN in a drawing view: style " +
               "'baseline' stacks one dimension per feature from the origin edge (shortest " +
               "nearest the view); style 'ordinate' gives ordinate dimensions with 0 at the " +
               "origin. Use the style the reference drawing or the company conventions use " +
               "for positions along a part (slots, holes, marks).";
      }
    }
    public override Dictionary<string, object> Schema { get {
      return S.Obj(new[] { "view", "origin_entity_id", "entity_ids", "position_mm" },
        P("view", S.Str("Drawing view name.")),
        P("origin_entity_id", S.Str("Edge/vertex id the dimensions start from (find_entities with document=<model>).")),
        P("entity_ids", S.Arr(S.Str("id"), "Edges/vertices to dimension from the origin.")),
        P("style", S.Str("baseline (default) or ordinate.", "baseline", "ordinate")),
        P("direction", S.Str("What is measured: horizontal distances (default) or vertical ones, as seen on the sheet.", "horizontal", "vertical")),
        P("position_mm", S.Arr(S.Num(""), "Sheet position [x,y] of the first (shortest) dimension's text; the others stack away from the view.")),
        P("spacing_mm", S.Num("Baseline: distance between dimension lines (default 8).")));
    } }

    /// <summary>
    /// Both styles select entities through Dwg.SelectInView in the named view and collect the
    /// results into dims. Entities that cannot be selected or dimensioned go into failed instead of
    /// stopping the run.
    /// </summary>
    public override ToolResult Execute(ToolContext ctx, Args a) {
      var drw = Dwg.Active(ctx);
      var doc = (ModelDoc2)drw;
      var view = Dwg.Find(drw, a.ReqStr("view"));
      var origin = a.ReqStr("origin_entity_id");
      var ids = a.StrList("entity_ids");
      if (ids.Count == 0) throw new ToolException("Give at least one entity to dimension from the origin.");
      // Any direction other than exactly "vertical" measures horizontally.
      bool horizontal = a.Str("direction", "horizontal") != "vertical";
      var pos = Dwg.Pos(a, "position_mm");
      var dims = new List<object>();
      var failed = new List<string>();

      if (a.Str("style", "baseline") == "ordinate") {
        int type = horizontal ? 3 : 2;
        // Annotation names are recorded before creation, so the dimensions this call adds can be
        // found afterwards as names not in this list.
        var before = Layout.Annotations(drw).Select(x => x.Name).ToList();
        doc.ClearSelection2(true);
        Dwg.SelectInView(ctx, drw, view, new[] { origin }, false, true);
        int code = drw.AddOrdinateDimension2(type, pos[0], pos[1], 0); // 0 at the selected origin
        doc.ClearSelection2(true);
        // Only the first new dimension is taken as the base. It must be selectable before the
        // entities are appended to the selection, because EditOrdinate extends the selected
        // ordinate dimension.
        var created = Layout.Annotations(drw).FirstOrDefault(x => x.Kind == "dimension" && !before.Contains(x.Name));
        if (created != null && created.A.Select3(false, null)) {
          foreach (var id in ids) {
            try { Dwg.SelectInView(ctx, drw, view, new[] { id }, true, false); }
            catch (ToolException e) { failed.Add(id + ": " + e.Message); }
          }
          drw.EditOrdinate(); // adds the selected entities to the selected ordinate dimension
        }
        doc.ClearSelection2(true);
        doc.SetPickMode();
        // Every new dimension is collected after EditOrdinate, because extending the ordinate adds
        // more dimensions. An empty result is the only failure case here, reported with the
        // AddOrdinateDimension2 return code.
        var result = Layout.Annotations(drw).Where(x => x.Kind == "dimension" && !before.Contains(x.Name)).ToList();
        if (result.Count == 0) throw new ToolException($"SOLIDWORKS did not create the ordinate dimensions (code {code}). " +
          "Use a view where every entity shows as an edge, or style 'baseline'.");
        dims.AddRange(result.Select(x => (object)new { name = x.Name, value = x.ValueMm }));
      } else { // baseline: one selection-pair dimension per entity, stacked away from the view
        // spacing_mm is converted with U.M before it is combined with sheet positions, which are
        // in the same units as the view outline.
        double spacing = U.M(a.Num("spacing_mm", 8));
        var outline = Layout.Outline(view);
        // The stacking direction is +1 if the given text position lies on or beyond the outline's
        // midpoint on the measured side, otherwise -1; with no outline it is +1. For example, an
        // outline spanning y 0.10 to 0.20 with pos y 0.25 gives midpoint 0.15, so side is +1 and
        // the stack grows upward.
        int side = outline == null ? 1
          : horizontal ? (pos[1] >= (outline[1] + outline[3]) / 2) ? 1 : -1
          : (pos[0] >= (outline[0] + outline[2]) / 2) ? 1 : -1;
        var made = new List<(DisplayDimension d, double value, string name)>();
        foreach (var id in ids) {
          try {
            doc.ClearSelection2(true);
            // Each dimension is the pair origin plus one entity, and all are first placed at the
            // same position; they are spread out only after every entity has been tried.
            Dwg.SelectInView(ctx, drw, view, new[] { origin, id }, false, false);
            var dd = (horizontal ? doc.AddHorizontalDimension2(pos[0], pos[1], 0)
                                 : doc.AddVerticalDimension2(pos[0], pos[1], 0)) as DisplayDimension;
            if (dd == null) { failed.Add(id + ": SOLIDWORKS could not dimension it from the origin in this view"); continue; }
            // The absolute measured value (0 when no dimension object comes back) is kept only to
            // order the stack.
            made.Add((dd, Math.Abs(dd.GetDimension2(0)?.SystemValue ?? 0), id));
          } catch (ToolException e) { failed.Add(id + ": " + e.Message); }
        }
        doc.ClearSelection2(true);
        int k = 0;
        // Ascending order puts the shortest dimension at pos and each longer one k spacings
        // further away. For example, horizontal, side -1, pos y 0.050 and spacing 0.008 give text
        // at y 0.050, 0.042 and 0.034.
        foreach (var m in made.OrderBy(d => d.value)) {
          var ann = (Annotation)m.d.GetAnnotation();
          try { m.d.CenterText = true; } catch { } // text centred between the extension lines
          // Only the stacking coordinate is overwritten; the other keeps the dimension's current
          // position, or pos if no position can be read.
          var cur = U.Arr(ann.GetPosition()) ?? pos;
          if (horizontal) ann.SetPosition2(cur[0], pos[1] + side * k * spacing, 0);
          else ann.SetPosition2(pos[0] + side * k * spacing, cur[1], 0);
          dims.Add(new { name = ann.GetName(), value = U.Mm(m.value), entity = m.name });
          k++;
        }
        // Partial success returns normally with failures listed; only zero created dimensions is
        // an error.
        if (made.Count == 0) throw new ToolException("No dimension could be created: " + String.Join("; ", failed));
      }
      doc.GraphicsRedraw2();
      return ToolResult.Data(new Dictionary<string, object> { { "created", dims.Count }, { "dimensions", dims }, { "failed", failed } });
    }
  }

  /// <summary>
  /// Whole-drawing review packet: every sheet gets the deterministic checklist FIRST, then a
  /// screenshot of that checked sheet; the originally active sheet is restored when done,
  /// also on failure.
  /// </summary>
  internal sealed class DrawingReviewPacketTool : ReadTool {
    public override string Name { get { return "drawing_review_packet"; } }

    public override string Description {
      get {
        return "Collect deterministic checks and labelled screenshots for every sheet in " +
               "the active drawing (up to 12), with zoomed tiles of each sheet (tiles=true, " +
               "default) so dimension text and symbols can be read. Restores the current " +
               "sheet. Missing evidence is incomplete, never a pass.";
      }
    }
    public override Dictionary<string, object> Schema { get { return S.Obj(S.None,
      P("tiles", S.Bool("Also zoomed tiles of every sheet (A0/A1: 3 x 3, A2/A3: 2 x 2) - the whole sheet alone is too small to read 3.5 mm text (default true)."))); } }

    // Zoom the sheet area into a grid of tiles with sheet-coordinate overlap, so dimension
    // text, symbols and leaders can be read.
    internal static void AddTiles(ToolContext ctx, DrawingDoc drawing, string sheetName, ToolResult images) {
      var doc = (ModelDoc2)drawing;
      var size = Layout.SheetSize(drawing);
      double w = size[0], h = size[1];
      int cols = w > 0.6 ? 3 : w > 0.35 ? 2 : 1;
      int rows = h > 0.45 ? 3 : h > 0.25 ? 2 : 1;
      if (cols * rows == 1) return;
      string dir = Path.Combine(Path.GetTempPath(), "SwAssistant");
      Directory.CreateDirectory(dir);
      var rowNames = rows == 3 ? new[] { "top", "middle", "bottom" } : new[] { "top", "bottom" };
      var colNames = cols == 3 ? new[] { "left", "centre", "right" } : new[] { "left", "right" };
      double m = 0.03; // 3% overlap so a symbol on an edge is never lost between tiles
      // Row 0 is the top, because sheet y grows upward. For example, w 0.42 with 2 columns and c 0
      // gives x0 max(0, -0.0126) = 0 and x1 min(0.42, 0.2226) = 0.2226, clamped to the sheet.
      for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++) {
        double x0 = Math.Max(0, c * w / cols - w * m), x1 = Math.Min(w, (c + 1) * w / cols + w * m);
        double y1 = Math.Min(h, h - r * h / rows + h * m), y0 = Math.Max(0, h - (r + 1) * h / rows - h * m);
        try {
          doc.ViewZoomTo2(x0, y0, 0, x1, y1, 0);
          doc.GraphicsRedraw2();
          var path = Path.Combine(dir, $"tile_{Guid.NewGuid():N}.bmp");
          // A tile whose bitmap could not be saved is skipped without a label; a saved bitmap is
          // deleted after conversion even if conversion throws.
          if (!doc.SaveBMP(path, 0, 0) || !File.Exists(path)) continue;
          try {
            images.AddText($"SHEET {sheetName} - {rowNames[r]} {colNames[c]} tile (sheet x {x0 * 1000:0}-{x1 * 1000:0} mm, y {y0 * 1000:0}-{y1 * 1000:0} mm)")
                  .AddPng(Images.ToPng(path, 1568));
          } finally { try { File.Delete(path); } catch { } }
        } catch { }
      }
      // The view is zoomed back to fit so later captures of the whole sheet are not left at a
      // tile's zoom.
      try { doc.ViewZoomtofit2(); } catch { }
    }

    /// <summary>
    /// Each sheet is activated, checked, captured and optionally tiled, in that order, so the
    /// screenshot shows the sheet the check just covered. Images are gathered separately and
    /// appended after the JSON data.
    /// </summary>
    public override ToolResult Execute(ToolContext ctx, Args a) {
      var drawing = Dwg.Active(ctx);
      var original = ((Sheet)drawing.GetCurrentSheet()).GetName();
      var names = (drawing.GetSheetNames() as string[]) ?? new string[0];
      var results = new List<object>();
      var images = new ToolResult();
      // A drawing with no sheets or more than 12 starts unclean; only the first 12 sheets are
      // processed.
      bool clean = names.Length > 0 && names.Length <= 12;
      int captured = 0;
      var wasDirty = ((ModelDoc2)drawing).GetSaveFlag();
      try {
        // One layout read for every sheet.
        var set = Layout.AllSheets(drawing);
        foreach (var sheet in names.Take(12)) {
          // A sheet that cannot be activated aborts the loop, and the finally block still restores
          // the original sheet.
          if (!drawing.ActivateSheet(sheet)) throw new ToolException("Cannot activate sheet: " + sheet);
          var check = new DrawingCheckTool().CheckSheet(ctx, new Args(new Dictionary<string, object>()),
                                                        set.Annotations, set.Model, set.ViewModels, null);
          // The checker returns its result as JSON text, so its "clean" flag is read by parsing
          // the first text item.
          var checkObj = Json.ParseObject((string)check.Content.First(c => (string)c["type"] == "text")["text"]);
          // clean is chained through every sheet, so once one sheet fails or lacks a boolean
          // clean, every later sheet also reports unclean.
          bool sheetClean = clean && !check.IsError && checkObj.TryGetValue("clean", out object x) && x is bool && (bool)x;
          clean = sheetClean;
          var one = new CaptureViewsTool().Execute(ctx, new Args(new Dictionary<string, object> { { "views", new object[] { "current" } }, { "max_size_px", 1568 } }));
          images.AddText("DRAWING SHEET: " + sheet);
          images.Content.AddRange(one.Content.Where(c => (string)c["type"] == "image"));
          int img = one.Content.Count(c => (string)c["type"] == "image");
          // A sheet counts as captured only when the capture succeeded with exactly one image.
          if (!one.IsError && img == 1) captured++;
          if (a.Bool("tiles", true)) AddTiles(ctx, drawing, sheet, images);
          results.Add(new { sheet, check = checkObj, captured = img == 1 });
        }
      } finally { drawing.ActivateSheet(original); }
      // complete needs every sheet captured, so a drawing with more than 12 sheets is never
      // complete. errors is only 0 or 1. The modified flag is true only when the drawing was
      // unmodified before and flagged as modified afterwards.
      var result = ToolResult.Data(new { clean, errors = clean ? 0 : 1, sheet_count = names.Length, captured_sheets = captured, complete = names.Length > 0 && captured == names.Length, sheets = results, marked_modified_by_sheet_activation = !wasDirty && ((ModelDoc2)drawing).GetSaveFlag(), note = "Sheet checks use the current deterministic checker. Review all sheets; enlarge dense details before passing." });
      result.Content.AddRange(images.Content);
      return result;
    }
  }
}
