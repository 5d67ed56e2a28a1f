/*
 * Highlights entities, a feature or a component in the active document, zooms to them and returns
 * the selected names with a screenshot. The selection is cleared first and then built up in a
 * fixed order: entity ids, then the feature, then the component. Each later item is appended when
 * something is already selected. It throws if nothing was named. Zoom, a status-bar label and the
 * screenshot are each optional or best-effort; a failed capture returns the data without an image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Point at what is being talked about, the way people do: select it in SOLIDWORKS, zoom to it
    /// and show a screenshot in the chat. Selection only - the model is not changed.
    /// </summary>
    internal sealed class PointAtTool : ReadTool
    {
        public override string Name
        {
            get { return "point_at"; }
        }

        public override string Description
        {
            get
            {
                return "Show the engineer what you mean, in SOLIDWORKS: highlights faces/edges (ids from " +
                       "find_entities), a feature or a component, zooms to it and returns a screenshot for the " +
                       "chat. Use it before asking 'this edge?' / 'this face?' or when you explain where " +
                       "something is - never describe a location in words alone when you can point at it. Changes " +
                       "only the selection and the view.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("entity_ids", S.Arr(S.Str("Face/edge/vertex id"), "Entities to highlight (from find_entities).")),
                    ("feature", S.Str("Feature or sketch name to highlight.")),
                    ("component", S.Str("Assembly component instance name to highlight (e.g. 'PCB-1').")),
                    ("label", S.Str("Short text for the engineer, e.g. 'This edge? (fillet R1)'.")),
                    ("zoom", S.Bool("Zoom the view to the selection (default true)."))
                );
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var selected = new List<string>();
            // Clearing first means only what this call names ends up highlighted.
            doc.ClearSelection2(true);

            var entityIds = a.StrList("entity_ids");
            if (entityIds.Count > 0)
            {
                ctx.Entities.Select(doc, entityIds, false, 0);
                // All ids are recorded as one comma-joined entry.
                selected.Add(string.Join(", ", entityIds));
            }
            string feature = a.Str("feature");
            if (feature != null && feature.Length > 0)
            {
                var f = Tree.Find(doc, feature)
                    ?? throw new ToolException("Feature '" + feature + "' not found. Use get_feature_tree to see feature names.");
                // Appends when ids were already selected, so the feature does not replace them.
                if (!f.Select2(selected.Count > 0, 0))
                {
                    throw new ToolException("Could not select feature '" + feature + "'.");
                }
                selected.Add(feature);
            }
            string component = a.Str("component");
            if (component != null && component.Length > 0)
            {
                var assembly = doc as AssemblyDoc
                    ?? throw new ToolException("'component' needs an assembly as the active document.");
                var comp = Asm.Find(assembly, component)
                    ?? throw new ToolException("Component '" + component + "' not found. Use list_components.");
                // Same append rule as the feature, so earlier selections stay highlighted.
                if (!comp.Select4(selected.Count > 0, null, false))
                {
                    throw new ToolException("Could not select component '" + component + "'.");
                }
                selected.Add(component);
            }
            // Empty strings count as absent, so feature "" with no ids or component fails here.
            if (selected.Count == 0)
            {
                throw new ToolException("Give entity_ids, a feature or a component to point at.");
            }
            if (a.Bool("zoom", true))
            {
                // A failed zoom is ignored; the selection stays highlighted.
                try { doc.ViewZoomToSelection(); } catch { }
            }
            doc.GraphicsRedraw2();

            // Defaults to an empty label, which skips the status-bar text and is returned as "".
            string label = a.Str("label", "");
            try
            {
                if (label.Length > 0)
                {
                    ctx.App.Frame().SetStatusBarText("MC: " + label);
                }
            }
            catch { }

            var result = ToolResult.Data(new Dictionary<string, object>
            {
                { "pointing_at", selected },
                { "label", label },
                { "note", "Highlighted in SOLIDWORKS and shown in the chat. Ask your question now (ask_user or your reply)." }
            });
            // Show the engineer exactly what is highlighted.
            var dir = Path.Combine(Path.GetTempPath(), "SwAssistant");
            Directory.CreateDirectory(dir);
            string bmp = Path.Combine(dir, "point_" + Guid.NewGuid().ToString("N") + ".bmp");
            try
            {
                // Saved after the redraw above, so the highlight and zoom appear in the picture.
                if (doc.SaveBMP(bmp, 0, 0) && File.Exists(bmp))
                {
                    // The picture is capped at 1024 px on its longest side, independent of any
                    // argument.
                    result.AddPng(Images.ToPng(bmp, 1024));
                }
            }
            catch
            {
                // No picture is fine; the highlight is the point.
            }
            finally
            {
                // The temporary BMP is removed whether or not the capture or conversion worked.
                try { File.Delete(bmp); } catch { }
            }
            return result;
        }
    }
}
