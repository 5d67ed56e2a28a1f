using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace SwAssistant.AddIn
{
    /// <summary>User preferences shared with the UI (%APPDATA%\SwAssistant\settings.json).</summary>
    public sealed class AssistantSettings
    {
        public static string Dir
        {
            get
            {
                // An empty variable counts as unset. The override moves the log as well, since Log
                // builds its path from Dir.
                string over = Environment.GetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR");
                return !String.IsNullOrEmpty(over)
                    ? over
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "SwAssistant");
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(Dir, "settings.json"); }
        }

        public string Autonomy { get; set; } = "destructive_only";
        public string ProjectFolder { get; set; } = "";
        public string NamingPattern { get; set; } = "{Type}_{Description}";
        public string PdmVaultName { get; set; } = "";
        public bool AutoApproveScripts { get; set; } = false;
        public bool AllowUiControl { get; set; } = true;
        public string PlanApproval { get; set; } = "full";
        public string DrawingTemplate { get; set; } = "";
        public string SheetFormat { get; set; } = "";
        /// <summary>Whether the current chat flows through the assistant without an approval pause.</summary>
        public bool AutoFlow
        {
            // Any other combination, including an unrecognised string, keeps the approval pause.
            get { return PlanApproval == "never" || PlanApproval == "quick" || Autonomy == "work"; }
        }

        public static AssistantSettings Load()
        {
            var s = new AssistantSettings();
            try
            {
                // A missing file yields the defaults without taking the shared mutex.
                if (!File.Exists(FilePath)) return s;
                var o = new Args(SettingsFile.Read(FilePath));
                s.Autonomy = o.Str("autonomy", s.Autonomy);
                s.ProjectFolder = o.Str("projectFolder", s.ProjectFolder);
                s.NamingPattern = o.Str("namingPattern", s.NamingPattern);
                s.PdmVaultName = o.Str("pdmVaultName", s.PdmVaultName);
                // These literal defaults must stay equal to the property initialisers, or a
                // missing key and a fresh object disagree.
                s.AutoApproveScripts = o.Bool("autoApproveScripts", false);
                s.AllowUiControl = o.Bool("allowUiControl", true);
                s.PlanApproval = o.Str("planApproval", s.PlanApproval);
                s.DrawingTemplate = o.Str("drawingTemplate", "") ?? "";
                s.SheetFormat = o.Str("sheetFormat", "") ?? "";
            }
            catch (Exception ex)
            {
                // Fields assigned before the failure keep what was read and the rest stay at
                // defaults. This includes the IOException that SettingsFile throws when the file
                // stays locked.
                Log.Error("Failed to read settings", ex);
            }
            return s;
        }

        /// <summary>
        /// Sets one key in the shared settings file on disk, leaving every other key exactly as
        /// it is — last writer wins. The app writes a partial map of its own, so a whole-file
        /// rewrite here would silently discard what the app had just saved.
        /// </summary>
        public static void SetValue(string key, object value)
        {
            // The value is written by JavaScriptSerializer, so it must be a type that serializer
            // can emit.
            SettingsFile.Update(FilePath, d => d[key] = value);
        }
    }

    /// <summary>
    /// settings.json is one document shared by the add-in and the desktop app, and both write
    /// it. A plain write truncates first and can be read while half-written, so writes are
    /// serialised behind a shared named mutex and go out by temp-file + atomic replace — a
    /// concurrent reader always sees the old file or the new one, never a torn one.
    /// Updates are read-modify-write under the same lock, so every writer touches only its own
    /// keys and can never clobber the other's.
    /// </summary>
    internal static class SettingsFile
    {
        // Local\ — the add-in and the app run in the same session, and a Global\ mutex needs a
        // privilege Local\ does not.
        private const string MutexName = @"Local\SwAssistant.Settings";

        public static Dictionary<string, object> Read(string path)
        {
            // Reads take the mutex too, so they never land between the Delete and Move of another
            // process's fallback write.
            return Locked(() => ReadUnlocked(path));
        }

        public static void Update(string path, Action<Dictionary<string, object>> change)
        {
            Locked(() =>
            {
                var d = ReadUnlocked(path);
                change(d);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temp name is per process, so two writers never share a temp file. Keeping it
                // in the same folder keeps Replace and Move on one volume.
                string tmp = path + ".tmp-" + Process.GetCurrentProcess().Id;
                File.WriteAllText(tmp, Json.Serialize(d));

                // Keep the live file as the fallback again once it is provably good — letting
                // it rot would turn the next corruption into data loss.
                if (File.Exists(path) && TryParse(path) != null)
                {
                    // Replace swaps the files and leaves the previous good file as .bak. The final
                    // true ignores metadata merge errors.
                    File.Replace(tmp, path, path + ".bak", true);
                }
                else
                {
                    // This branch runs when there is no live file or it is unparseable, so .bak is
                    // left untouched. While the mutex is held, no locked reader sees the gap
                    // between Delete and Move.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                // This value exists only to fit Locked's Func<T>.
                return 0;
            });
        }

        private static T Locked<T>(Func<T> body)
        {
            using (var mutex = new Mutex(false, MutexName))
            {
                bool owned = false;
                try
                {
                    // After 15 s owned stays false and the body runs without the lock.
                    // AbandonedMutexException means the wait succeeded on a mutex whose owner
                    // died, so we own it.
                    try { owned = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
                    catch (AbandonedMutexException) { owned = true; }
                    return body();
                }
                finally
                {
                    // Release only when owned, because ReleaseMutex on a mutex we do not hold
                    // throws.
                    if (owned) mutex.ReleaseMutex();
                }
            }
        }

        private static Dictionary<string, object> ReadUnlocked(string path)
        {
            // A missing file is an empty map, unlike TryParse, which gives null.
            if (!File.Exists(path)) return new Dictionary<string, object>();
            var parsed = TryParse(path);
            if (parsed != null) return parsed;

            // The file is unreadable and says so — say so, keep the bad copy, and fall back to
            // the last good one rather than quietly behaving as though the user had no settings.
            string quarantine = path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // With a good .bak the bad live file stays in place. The next Update therefore takes
            // the delete-and-move branch, not Replace.
            var backup = TryParse(path + ".bak");
            if (backup != null)
            {
                // The stamp has one-second resolution, so a second failure in the same second
                // overwrites the copy.
                try { File.Copy(path, quarantine, true); } catch { }
                return backup;
            }
            // Delete runs only if the copy succeeded, so a file that could not be quarantined is
            // never removed.
            try { File.Copy(path, quarantine, true); File.Delete(path); } catch { }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// null means the file could not be read at all (locked, still sharing-violated) or is
        /// corrupt — callers must not treat that as "empty".
        /// </summary>
        private static Dictionary<string, object> TryParse(string path)
        {
            // Six attempts with back-off of 50, 100, 150, 200, 250 and 300 ms, about 1.05 s in
            // all.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    // A missing file also yields null. Parse errors fall to the bare catch and
                    // return null without retrying.
                    return File.Exists(path) ? Json.ParseObject(File.ReadAllText(path)) : null;
                }
                catch (IOException)
                {
                    Thread.Sleep(50 * (attempt + 1));
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(50 * (attempt + 1));
                }
                catch
                {
                    return null;
                }
            }
            // Throwing rather than returning null keeps a merely locked file from being
            // quarantined as corrupt.
            throw new IOException("Settings file " + path + " is locked by another program; try again.");
        }
    }

    /// <summary>Small file logger so user-facing errors can be backed by an actionable log.</summary>
    internal static class Log
    {
        private static readonly object Gate = new object();

        private static string FilePath
        {
            get { return Path.Combine(AssistantSettings.Dir, "addin.log"); }
        }

        public static void Info(string msg) { Write("INFO", msg); }

        public static void Error(string msg, Exception ex = null)
        {
            Write("ERROR", ex == null ? msg : msg + ": " + ex);
        }

        private static void Write(string level, string msg)
        {
            try
            {
                lock (Gate)
                {
                    // Recreated on every write because Dir may point at a folder that does not
                    // exist yet.
                    Directory.CreateDirectory(AssistantSettings.Dir);
                    var fi = new FileInfo(FilePath);
                    // Past 5,000,000 bytes the whole log is deleted and no older copy is kept.
                    if (fi.Exists && fi.Length > 5000000L) fi.Delete(); // cheap rotation
                    File.AppendAllText(FilePath,
                        String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                            DateTime.Now, level, msg, Environment.NewLine));
                }
            }
            catch { /* logging must never take the add-in down */ }
        }
    }
}
