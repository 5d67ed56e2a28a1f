/*
 * Persists background tasks as files in a "tasks" folder under SettingsStore.Dir, keyed by task
 * id: an indented JSON snapshot, a JSON-lines event log, a picture and a folder of input files.
 * Every public operation runs under one process-wide lock, so saves, reads, appends and deletes
 * inside this process never interleave. Files or lines that fail to read or parse are skipped
 * instead of raising errors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SwAssistant.Host.Background;

/// <summary>
/// Фоновые задачи на диске. Переживают перезапуск сервиса.
/// </summary>
public static class TaskStore
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading; null properties are
    /// left out of the saved file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static readonly object Gate = new();

    public static string Dir => Path.Combine(SettingsStore.Dir, "tasks");
    /// <summary>Папка входных файлов задачи.</summary>
    public static string InputDir(string id) => Path.Combine(Dir, id);
    static string FileOf(string id) => Path.Combine(Dir, id + ".json");
    public static string EventsOf(string id) => Path.Combine(Dir, id + ".jsonl");
    public static string PictureOf(string id) => Path.Combine(Dir, id + ".png");

    public static void Save(BackgroundTask t)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            var path = FileOf(t.Id);
            // Writing to a temporary file and then moving it over the target means a reader sees
            // either the old snapshot or the new one, never a half-written file.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(t, Json));
            File.Move(tmp, path, overwrite: true);
        }
    }

    public static BackgroundTask? Load(string id)
    {
        // An id with characters not allowed in file names returns null before any path is built
        // from it.
        if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        lock (Gate)
        {
            try { return File.Exists(FileOf(id)) ? JsonSerializer.Deserialize<BackgroundTask>(File.ReadAllText(FileOf(id)), Json) : null; }
            catch { return null; }
        }
    }

    /// <summary>Все задачи, новые сверху.</summary>
    public static List<BackgroundTask> All()
    {
        lock (Gate)
        {
            if (!Directory.Exists(Dir)) return new();
            var list = new List<BackgroundTask>();
            foreach (var f in Directory.EnumerateFiles(Dir, "*.json"))
            {
                try
                {
                    var t = JsonSerializer.Deserialize<BackgroundTask>(File.ReadAllText(f), Json);
                    if (t != null) list.Add(t);
                }
                catch { }
            }
            // Sorted by Created descending, so the newest task comes first.
            return list.OrderByDescending(t => t.Created).ToList();
        }
    }

    public static void Delete(string id)
    {
        lock (Gate)
        {
            // Each file is deleted on its own, so a failure on one does not stop the others or the
            // input folder.
            foreach (var p in new[] { FileOf(id), EventsOf(id), PictureOf(id) })
                try { File.Delete(p); } catch { }
            try { if (Directory.Exists(InputDir(id))) Directory.Delete(InputDir(id), true); } catch { }
        }
    }

    public static void AppendEvent(string id, string json)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            // One event per line, so the json passed in must not contain line breaks, or Events
            // will fail to parse it and skip it.
            File.AppendAllText(EventsOf(id), json + "\n");
        }
    }

    /// <summary>Последние события задачи.</summary>
    public static List<JsonElement> Events(string id, int max = 400)
    {
        lock (Gate)
        {
            if (!File.Exists(EventsOf(id))) return new();
            var lines = File.ReadLines(EventsOf(id)).TakeLast(max);
            var list = new List<JsonElement>();
            foreach (var l in lines)
            {
                // Clone copies the element out of its JsonDocument so it stays usable after this
                // method returns.
                try { list.Add(JsonDocument.Parse(l).RootElement.Clone()); }
                catch { }
            }
            return list;
        }
    }
}
