using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Resolves reference planes by name and selects the target a sketch is placed on.</summary>
    internal static class Planes
    {
        private static readonly string[] Standard = { "front", "top", "right" };

        public static Feature Find(ModelDoc2 doc, string name)
        {
            // Matching ignores case, surrounding spaces and a " plane" suffix, so "Top Plane",
            // "top" and " TOP " all map to index 1.
            int idx = Array.IndexOf(Standard, name.Trim().ToLowerInvariant().Replace(" plane", ""));
            if (idx >= 0)
            {
                // Standard planes sit at root level, in front/top/right order; match regardless of language.
                List<Feature> planes = Tree.TopLevel(doc).Where(f => f.GetTypeName2() == "RefPlane").ToList();
                // If fewer root planes exist than the index, the name lookup below is used
                // instead.
                if (planes.Count > idx) return planes[idx];
            }
            // The name lookup is also used for non-standard names. A feature of any other type is
            // rejected.
            Feature plane = Tree.Find(doc, name);
            if (plane.GetTypeName2() != "RefPlane") throw new ToolException("'" + name + "' is not a plane.");
            return plane;
        }

        /// <summary>Selects whatever a tool should sketch on: a plane by name or the largest face.</summary>
        public static void SelectTarget(ToolContext ctx, ModelDoc2 doc, Args a, string planeKey = "plane", string faceKey = "face_id")
        {
            // Existing selections are cleared first so that the sketch target is the only selected
            // entity.
            doc.ClearSelection2(true);
            // Priority: an explicit face id, then a face selector, then a plane name. Any
            // non-blank face id wins even if the other keys are present.
            if (!string.IsNullOrWhiteSpace(a.Str(faceKey, null)))
            {
                ctx.Entities.Select(doc, new[] { a.Str(faceKey, null) }, false, 0);
                return;
            }
            // A face selector also works as the sketch target (boss on a face, cut on a wall, ...).
            Args f = faceKey == "face_id" ? a.Obj("face") : null;
            if (f != null)
            {
                if (!((Entity)Feat.LargestFace(doc, f)).Select4(false, null)) throw new ToolException("Could not select the face the 'face' selector matched.");
            }
            else if (a.Has(planeKey))
            {
                if (!Find(doc, a.Str(planeKey, null)).Select2(false, 0)) throw new ToolException("Could not select plane '" + a.Str(planeKey, null) + "'.");
            }
            else throw new ToolException("Provide '" + planeKey + "' (front/top/right or a plane name) or '" + faceKey + "'.");
        }
    }
}
