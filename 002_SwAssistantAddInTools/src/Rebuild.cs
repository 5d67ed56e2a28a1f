/*
 * Forces a rebuild of a document and gathers every feature that reports a non-zero error code.
 * Report merges that error list, plus a hint when there are errors, into a result dictionary that
 * tools return after they change a model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Rebuilds a document and collects the feature errors it reports.</summary>
    internal static class Rebuild
    {
        public static System.Collections.Generic.List<object> Run(ModelDoc2 doc)
        {
            doc.ForceRebuild3(false);
            return Errors(doc);
        }

        public static System.Collections.Generic.List<object> Errors(ModelDoc2 doc)
        {
            // A zero what's-wrong count skips the feature walk. Any exception from that query is
            // swallowed and the full scan runs instead.
            try { if (doc.Extension.GetWhatsWrongCount() == 0) return new System.Collections.Generic.List<object>(); } catch { }
            var errors = new System.Collections.Generic.List<object>();
            foreach (Feature f in Tree.All(doc))
            {
                bool rollback;
                // The out flag of GetErrorCode2 is what gets reported as warning_only.
                int code = f.GetErrorCode2(out rollback);
                if (code != 0) errors.Add(new Dictionary<string, object> { { "feature", f.Name }, { "error", ((swFeatureError_e)code).ToString().Replace("swFeatureError", "") }, { "warning_only", rollback } });
            }
            return errors;
        }

        /// <summary>Rebuild and attach the error report; the central "verify after modify" step.</summary>
        public static Dictionary<string, object> Report(ModelDoc2 doc, Dictionary<string, object> data = null)
        {
            // The caller's dictionary is filled in place and returned; a new one is made only when
            // none is passed.
            if (data == null) data = new Dictionary<string, object>();
            var errors = Run(doc);
            data["rebuild_errors"] = errors;
            // Setting hint here replaces any hint already in data.
            if (errors.Count > 0) data["hint"] = "The rebuild reported problems. Inspect them and fix or undo.";
            return data;
        }
    }
}
