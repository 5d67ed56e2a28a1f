using System.IO;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Locates the installed SolidWorks.Interop assemblies.</summary>
    internal static class ScriptInterop
    {
        /// <summary>The install folder or its api\redist, whichever holds
        /// SolidWorks.Interop.sldworks.dll; null if neither does.</summary>
        public static string Folder(ISldWorks app)
        {
            var installFolder = app.GetExecutablePath();
            // The redist path is tried second. Path.Combine with "" keeps it from throwing when
            // the executable path is null.
            foreach (var dir in new[] { installFolder, Path.Combine(installFolder ?? "", "api", "redist") })
            {
                if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "SolidWorks.Interop.sldworks.dll")))
                    return dir;
            }
            return null;
        }
    }
}
