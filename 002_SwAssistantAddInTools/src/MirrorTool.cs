/*
 * Mirrors named features about a plane or planar face. The reference is selected with number 2
 * into a new selection and the features are appended with number 1. InsertMirrorFeature2 then
 * builds from that selection, and the selection is cleared before a null result becomes an error.
 */
using System.Collections.Generic;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class MirrorTool : SwTool
    {
        public override string Name { get { return "mirror"; } }
        public override string Description { get { return "Mirror features about a plane (front/top/right/plane name) or a planar face id."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "features", "plane" },
                    ("features", S.Arr(S.Str("Feature name"), "Features to mirror.")),
                    ("plane", S.Str("Mirror plane: front/top/right, plane name, or planar face id.")),
                    ("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            doc.ClearSelection2(true);
            Feat.SelectRef(ctx, doc, a.ReqStr("plane"), false, 2);
            // These role numbers are the reverse of the pattern tools, which select their
            // reference with 1 and their features with 4.
            Feat.SelectFeatures(doc, a, 1, true);
            var feature = doc.FeatureManager.InsertMirrorFeature2(false, false, false, false, 0);
            doc.ClearSelection2(true);
            if (feature == null) throw new ToolException("Mirror failed.");
            return ToolResult.Data(Feat.Finish(doc, feature, a));
        }
    }
}
