/*
 * Finds a PDM vault COM object at runtime by its ProgID and drives it late-bound through dynamic,
 * to report and change the vault status of local files. TryOpen tries candidate vault names until
 * one's root folder contains the path, then returns a session holding that vault and the
 * SOLIDWORKS main window handle. Each instance method resolves a full local path to a vault file
 * and folder through FileOf. Status, CheckOut, CheckIn and EnsureLocal turn COM errors into
 * dictionary notes, text reasons or false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    ///     Logs the bundled SOLIDWORKS PDM (Conisio) COM API into the vault whose root
    ///     contains a file. Tries the configured vault first, then names from the file's
    ///     own path — vault names are rarely visible without opening a vault view.
    /// </summary>
    internal sealed class PdmSession
    {
        /// <summary>
        /// Logged-in vault chosen by TryOpen; _hwnd is passed to its COM calls as the owner window.
        /// </summary>
        private readonly dynamic _vault;   // raw COM: EdmVault
        private readonly int _hwnd;

        public string Name { get; }
        public string Root { get; }

        private PdmSession(dynamic vault, int hwnd, string name, string root)
        {
            _vault = vault;
            _hwnd = hwnd;
            Name = name;
            Root = root;
        }

        public static PdmSession TryOpen(ToolContext ctx, string path, out string note)
        {
            note = null;
            Type t;
            // Any failure to look up the ProgID is treated the same as PDM being absent.
            try { t = Type.GetTypeFromProgID("ConisioLib.EdmVault"); } catch { t = null; }
            if (t == null) return null;             // PDM not installed

            // The SOLIDWORKS frame's window handle, narrowed to int for the PDM calls.
            int hwnd = (int)((SolidWorks.Interop.sldworks.Frame)ctx.App.Frame()).GetHWndx64();
            var candidates = new List<string>();
            // The configured name goes first, then folder names from the path: Skip(1) drops the
            // drive and Take(4) keeps the next four, so E:\PDM\Eng\Parts\a.sldprt adds PDM, Eng
            // and Parts, skipping duplicates case-insensitively.
            if (!string.IsNullOrWhiteSpace(ctx.Settings.PdmVaultName))
                candidates.Add(ctx.Settings.PdmVaultName.Trim());
            // Vault folder names usually mirror the vault name: E:\PDM\<Vault>\...
            foreach (var seg in (Path.GetDirectoryName(path) ?? "")
                         .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                         .Skip(1).Take(4))
                if (!candidates.Contains(seg, StringComparer.OrdinalIgnoreCase))
                    candidates.Add(seg);

            foreach (var name in candidates)
            {
                try
                {
                    // Each candidate gets a fresh vault object; a login that does not end logged
                    // in moves on to the next name.
                    dynamic v = Activator.CreateInstance(t);
                    v.LoginAuto(name, hwnd);
                    if (!(bool)v.IsLoggedIn) continue;
                    string root = (string)v.RootFolderPath;
                    // The appended backslash keeps root E:\PDM\Eng from matching
                    // E:\PDM\Engineering\a.sldprt.
                    if (path.StartsWith(root.TrimEnd('\\') + "\\",
                                        StringComparison.OrdinalIgnoreCase))
                        return new PdmSession(v, hwnd, name, root);
                    // Notes are written only for the configured vault name, so failures on guessed
                    // names stay silent.
                    if (string.Equals(name, ctx.Settings.PdmVaultName,
                                      StringComparison.OrdinalIgnoreCase))
                        note = "The file is outside the PDM vault view (" + root + ").";
                }
                catch (Exception e)
                {
                    if (string.Equals(name, ctx.Settings.PdmVaultName,
                                      StringComparison.OrdinalIgnoreCase))
                        note = "PDM login failed: " + e.Message;
                }
            }
            // Null when no candidate logs in with a root containing the path; note may explain
            // why.
            return null;
        }

        public bool Contains(string path)
        {
            // Same boundary rule as TryOpen, so a sibling folder sharing the root's prefix is not
            // counted as inside.
            return path.StartsWith(Root.TrimEnd('\\') + "\\",
                                   StringComparison.OrdinalIgnoreCase);
        }

        private dynamic FileOf(string path, out dynamic folder)
        {
            folder = null;
            // On a COM error folder stays null and the file is null, which callers read as "not in
            // the vault".
            try { return _vault.GetFileFromPath(path, out folder); }
            catch { return null; }
        }

        public static bool Writable(string path)
        {
            try
            {
                // False for a missing file, a read-only file or any error reading attributes.
                return File.Exists(path) &&
                       (File.GetAttributes(path) & FileAttributes.ReadOnly) == 0;
            }
            catch { return false; }
        }

        public Dictionary<string, object> Status(string path)
        {
            // vault is always set; in_vault is false when the path does not resolve to a vault
            // file.
            var o = new Dictionary<string, object> { ["vault"] = Name };
            dynamic file = FileOf(path, out _);
            if (file == null) { o["in_vault"] = false; return o; }
            o["in_vault"] = true;
            try
            {
                bool locked = file.IsLocked;
                o["checked_out"] = locked;
                if (locked)
                {
                    o["checked_out_by"] = (string)file.LockedByUser.Name;
                    o["on_computer"] = (string)file.LockedOnComputer;
                }
                o["version"] = (int)file.CurrentVersion;
                o["state"] = (string)file.CurrentState.Name;
            }
            catch (Exception e) { o["note"] = e.Message; }
            // Reflects only the local file attribute, independent of the lock state read above.
            o["writable_here"] = Writable(path);
            return o;
        }

        /// <summary>
        ///     Check out (RW) for edit: <paramref name="getLatest"/> first overwrites the
        ///     local copy (UI's "Get latest version of the file"), then Lock keeps that
        ///     copy as the working file. Returns null on success or a short reason.
        /// </summary>
        public string CheckOut(string path, bool getLatest)
        {
            dynamic folder, file = FileOf(path, out folder);
            if (file == null) return "not in the vault";
            try
            {
                // An existing lock with a writable local copy counts as success without locking
                // again; otherwise the holder and computer are reported.
                if ((bool)file.IsLocked)
                    return Writable(path)
                        ? null
                        : "checked out by " + (string)file.LockedByUser.Name +
                          " on " + (string)file.LockedOnComputer;
                if (getLatest)
                {
                    // A failed get-latest is logged and the lock still goes ahead on the existing
                    // local copy.
                    try { object version = 0; object folderId = (int)folder.ID; file.GetFileCopy(_hwnd, ref version, ref folderId, 0, ""); } catch (Exception e) { Log.Error("PDM get latest failed", e); }
                }
                file.LockFile((int)folder.ID, _hwnd, 0);
                // Success is judged by the local read-only attribute after locking, not by the
                // lock call alone.
                return Writable(path) ? null : "checked out, but the local file is still read-only";
            }
            catch (Exception e) { return "check-out failed: " + e.Message; }
        }

        /// <summary>
        ///     Check in the working copy. Returns null on success or a short reason.
        /// </summary>
        public string CheckIn(string path, string comment)
        {
            dynamic folder, file = FileOf(path, out folder);
            if (file == null) return "not in the vault";
            try
            {
                // Refuses to unlock a file that is not locked; a null comment is sent as an empty
                // string.
                if (!(bool)file.IsLocked) return "not checked out";
                file.UnlockFile(_hwnd, comment ?? "", 0, null);
                return null;
            }
            catch (Exception e) { return "check-in failed: " + e.Message; }
        }

        /// <summary>Get a local copy when the file is missing. True if
        /// the local file now exists.</summary>
        public bool EnsureLocal(string path)
        {
            // An existing local file returns true without contacting the vault.
            if (File.Exists(path)) return true;
            dynamic folder, file = FileOf(path, out folder);
            if (file == null) return false;
            try { object version = 0; object folderId = (int)folder.ID; file.GetFileCopy(_hwnd, ref version, ref folderId, 0, ""); }
            catch (Exception e) { Log.Error("PDM get failed", e); }
            // The result comes from the file system, so a logged get failure yields false.
            return File.Exists(path);
        }

        /// <summary>Vault paths of the file's parent documents (assemblies using
        /// it), walking up the where-used tree. Empty for non-vault files.</summary>
        public List<string> Parents(string path)
        {
            var list = new List<string>();
            dynamic folder, file = FileOf(path, out folder);
            if (file == null) return list;

            dynamic tree = file.GetReferenceTree((int)folder.ID);
            dynamic pos;
            // Tries the newer parent-position call with flags and falls back to the older one if
            // it throws; errors from GetReferenceTree itself are not caught.
            try { pos = tree.GetFirstParentPosition2(0, false, 15); }
            catch { pos = tree.GetFirstParentPosition(0, false); }
            // GetNextParent advances pos, and the loop ends when the position reports IsNull.
            while (!(bool)pos.IsNull)
            {
                dynamic pf = tree.GetNextParent(pos);
                string fp = pf.FoundPath;
                // Parents with no FoundPath are skipped.
                if (!string.IsNullOrEmpty(fp)) list.Add(fp);
            }
            return list;
        }
    }
}
