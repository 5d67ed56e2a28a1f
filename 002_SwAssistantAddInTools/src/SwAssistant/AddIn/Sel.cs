using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Selection steps of the feature tools.</summary>
    internal static class Sel
    {
        public static void Clear(ModelDoc2 doc) { doc.ClearSelection2(true); }

        /// <summary>Adds a feature, entity id or plane to the selection with the given mark.</summary>
        public static void Add(ToolContext ctx, ModelDoc2 doc, string key, int mark) { Feat.SelectRef(ctx, doc, key, true, mark); }

        /// <summary>The feature created after <paramref name="previous"/> (the last feature's name before the call).</summary>
        public static Feature New(ModelDoc2 doc, string previous, string what)
        {
            var f = Feat.Last(doc);
            if (f == null || f.Name == previous) throw new ToolException(what + " failed - SOLIDWORKS created no feature. Check the selections and values.");
            return f;
        }
    }
}
