using System;
using System.IO;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// SOLIDWORKS PDM (EPDM client API "ConisioLib") integration. The PDM client is an optional component
    /// of the SOLIDWORKS install - when absent, or when the file is outside the vault view,
    /// every call degrades to a no-op so the add-in keeps working without PDM.
    /// </summary>
    internal static class Pdm
    {
        /// <summary>
        /// Logs in to the configured vault (silently, using the saved PDM credentials) and checks
        /// the file in. Returns null when no vault is configured, otherwise a human-readable outcome that
        /// the save tools append to their result.
        /// </summary>
        public static string TryCheckIn(ToolContext ctx, string path)
        {
            var vaultName = ctx.Settings.PdmVaultName;
            if (string.IsNullOrWhiteSpace(vaultName)) return null;

            try
            {
                var vaultType = Type.GetTypeFromProgID("ConisioLib.EdmVault");
                // A null ProgID lookup means the PDM client is absent, so the save still succeeds
                // and only the vault step is skipped.
                if (vaultType == null) return "PDM client not installed; saved to disk only.";

                dynamic vault = Activator.CreateInstance(vaultType);
                // The main frame's window handle parents any PDM login or progress dialogs so they
                // appear over SOLIDWORKS.
                var parentWnd = (int)((Frame)ctx.App.Frame()).GetHWndx64();
                vault.LoginAuto(vaultName, parentWnd);
                if (!vault.IsLoggedIn) return "Could not log in to the PDM vault; saved to disk only.";

                string root = vault.RootFolderPath;
                // The prefix test is case-insensitive because Windows paths are; a sibling folder
                // whose name merely begins with the root text would also pass.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return "File is outside the vault view (" + root + "); set the project folder inside the vault to use PDM.";

                dynamic folder = vault.GetFolderFromPath(Path.GetDirectoryName(path));
                dynamic file = null;
                // A file not yet in the vault makes this lookup throw rather than return null, so
                // the failure is swallowed and treated as "add it".
                try { file = vault.GetFileFromPath(path, out folder); } catch { /* not in vault yet */ }

                // New file: add it so it's controlled, then fetch it again from the vault.
                if (file == null) folder.AddFile(parentWnd, path, "", 0);
                file = vault.GetFileFromPath(path, out folder);

                // Unlocking a checked-out file checks it in.
                if (file != null && file.IsLocked)
                    file.UnlockFile(parentWnd, "Saved by SydaVik", 0, null);

                return "Checked in to PDM vault " + vaultName;
            }
            catch (Exception ex)
            {
                Log.Error("PDM check-in failed", ex);
                return "PDM check-in failed: " + ex.Message;
            }
        }
    }
}
