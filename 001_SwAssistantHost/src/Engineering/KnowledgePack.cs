using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Engineering;

/// MightyCad recommends from a .ravepack: an encrypted read-only library with its own local
/// search. The installer puts the file in a Knowledge folder next to MightyCad.exe; this opens it.
/// Every part is its own AES-GCM message bound to "<pack id>|<part name>", so a part decrypts
/// only under this pack's key and cannot be swapped within it.
public sealed class KnowledgePack
{
    private static readonly byte[] Magic = "RAVEPK01"u8.ToArray();
    private static readonly object Gate = new();
    private static KnowledgePack? _current;
    private static string? _materialized;
    private static string _problem = "";

    private readonly Dictionary<string, (long Offset, int Length, long Raw, bool Deflated)> _toc;
    private readonly byte[] _key;
    private SqliteConnection? _keeper;

    public string Id { get; }
    public string FilePath { get; }

    private KnowledgePack(string file, string id, byte[] key, long tocOffset)
    {
        FilePath = file;
        Id = id;
        _key = key;
        using var fs = File.OpenRead(file);
        // The table of contents runs from its offset to the end of the file. It is always sealed
        // under the name "#toc" and always deflated, so a wrong key fails here with a
        // CryptographicException before any part is read.
        var toc = Decrypt(ReadAt(fs, tocOffset, (int)(fs.Length - tocOffset)), "#toc", true);
        // Each table of contents value is an array [offset, length, raw size, deflated flag], and
        // a flag of 1 means the part is zlib-compressed.
        _toc = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(toc)!
            .ToDictionary(kv => kv.Key, kv => (
                Offset: kv.Value[0].GetInt64(), Length: kv.Value[1].GetInt32(),
                Raw: kv.Value[2].GetInt64(), Deflated: kv.Value[3].GetInt32() == 1));
    }

    public static KnowledgePack? Open(string file, byte[] key)
    {
        var hit = Header(file)
            ?? throw new InvalidDataException("Not a MightyCad knowledge pack.");
        return new KnowledgePack(file, hit.Id, key, hit.Toc);
    }

    /// Why the knowledge library is not loadable right now, or "" when it is.
    public static string? Problem => _problem;

    /// Where the installer put the file. An explicit variable wins so headless testing can point
    /// at one anywhere; otherwise the pack is taken from a Knowledge folder above the running
    /// program or beside it, the last one by file name.
    public static string? InstalledFile()
    {
        var pinned = Environment.GetEnvironmentVariable("SWASSISTANT_KNOWLEDGE_PACK");
        var searched = new List<string>();
        if (!string.IsNullOrWhiteSpace(pinned))
        {
            if (File.Exists(pinned)) return Path.GetFullPath(pinned);
            // A pinned path that is not a file is also tried below as a folder, and it is searched
            // before the two default folders.
            searched.Add(pinned);
        }

        searched.Add(Path.Combine(AppContext.BaseDirectory, "..", "Knowledge"));
        searched.Add(Path.Combine(AppContext.BaseDirectory, "Knowledge"));

        foreach (var folder in searched.Where(Directory.Exists))
        {
            var newest = Directory.GetFiles(folder, "*.ravepack")
                .OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (newest != null) return Path.GetFullPath(newest);
        }

        return null;
    }

    /// The id and table of contents position, read straight off the file head without decoding.
    public static (string Id, long Toc)? Header(string file)
    {
        try
        {
            using var fs = File.OpenRead(file);
            var lead = new byte[Magic.Length + 2];
            if (fs.Read(lead, 0, lead.Length) != lead.Length
                || !lead.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                return null;
            // The header is laid out as the 8-byte magic, a 2-byte id length in host byte order,
            // the UTF-8 id, and an 8-byte table of contents offset. Any short read or I/O failure
            // makes this return null.
            var idLen = BitConverter.ToUInt16(lead, Magic.Length);
            var idBytes = new byte[idLen];
            fs.ReadExactly(idBytes);
            var tocBytes = new byte[8];
            fs.ReadExactly(tocBytes);
            return (Encoding.UTF8.GetString(idBytes), BitConverter.ToInt64(tocBytes));
        }
        catch { return null; }
    }

    /// The encrypted library MightyCad answers from, unlocked with the key MightyCad fetched.
    public static KnowledgePack? Current()
    {
        lock (Gate)
        {
            // The cached pack is reused only while its file is still there and its key is still
            // cached. Otherwise everything is re-resolved from disk.
            if (_current is { } c && File.Exists(c.FilePath)
                && ContentKeys.Cached(c.Id) != null) return _current;
            _current = null;
            var file = InstalledFile();
            if (file == null)
            {
                _problem = "No knowledge pack is installed with MightyCad.";
                return null;
            }
            var hdr = Header(file);
            if (hdr == null)
            {
                _problem = "The installed knowledge pack is damaged or not a MightyCad pack.";
                return null;
            }
            var key = ContentKeys.Cached(hdr.Value.Id);
            if (key == null)
            {
                _problem = ContentKeys.LastProblem;
                return null;
            }
            try
            {
                _current = new KnowledgePack(file, hdr.Value.Id, key, hdr.Value.Toc);
                _problem = "";
                return _current;
            }
            catch (CryptographicException)
            {
                // Cached under this pack id but does not match the file. Drop it so it is fetched again.
                ContentKeys.Forget(hdr.Value.Id);
                _problem = "The knowledge key does not match the installed pack; MightyCad will fetch it again.";
                return null;
            }
        }
    }

    /// Fetches the pack's key if this client does not have it yet, then materializes the
    /// library: the company conventions report (unless one is already there) and the library
    /// files in LibraryFolder.
    public static async Task EnsureAsync(CancellationToken ct = default)
    {
        var hdr = InstalledFile() is { } f ? Header(f) : null;
        if (hdr == null) return;
        var had = ContentKeys.Cached(hdr.Value.Id) != null;
        if (!had) await ContentKeys.FetchAsync(hdr.Value.Id, ct);

        // A pack whose key was already there and which is already materialized has nothing left to do.
        if (had && _materialized == hdr.Value.Id) return;

        // The cached pack is cleared so that Current() reopens the pack with the key that may just
        // have been fetched.
        lock (Gate) _current = null;
        if (Current() is not { } pack) return;
        // This is recorded before materializing, so a failed materialization is not retried until
        // a key fetch happens again.
        _materialized = pack.Id;
        try { pack.Materialize(); }
        catch (Exception ex) { _problem = "Knowledge pack loaded, but its library files could not be prepared: " + ex.Message; }
    }

    public static string LibraryFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SwAssistant", "library");

    private void Materialize()
    {
        // An existing conventions report is never overwritten.
        if (!File.Exists(ConventionsStore.ReportPath) && Read("conventions/company-conventions.md") is { } report)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConventionsStore.ReportPath)!);
            File.WriteAllBytes(ConventionsStore.ReportPath, report);
        }
        foreach (var name in Names("library/"))
        {
            var dest = Path.GetFullPath(Path.Combine(LibraryFolder,
                name["library/".Length..].Replace('/', Path.DirectorySeparatorChar)));
            // Entry names come from the pack. A name that resolves outside LibraryFolder, for
            // example through "..", is skipped.
            if (!dest.StartsWith(LibraryFolder, StringComparison.OrdinalIgnoreCase)) continue;
            // A file whose size already equals the part's uncompressed size is treated as current
            // and is not rewritten.
            if (File.Exists(dest) && new FileInfo(dest).Length == _toc[name].Raw) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllBytes(dest, Read(name)!);
        }
    }

    public bool Has(string name) => _toc.ContainsKey(name);

    public IEnumerable<string> Names(string prefix) => _toc.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal));

    public byte[]? Read(string name)
    {
        if (!_toc.TryGetValue(name, out var e)) return null;
        using var fs = File.OpenRead(FilePath);
        return Decrypt(ReadAt(fs, e.Offset, e.Length), name, e.Deflated);
    }

    public string? Text(string name) => Read(name) is { } b ? Encoding.UTF8.GetString(b) : null;

    private static byte[] ReadAt(FileStream fs, long offset, int length)
    {
        var blob = new byte[length];
        fs.Seek(offset, SeekOrigin.Begin);
        fs.ReadExactly(blob);
        return blob;
    }

    private byte[] Decrypt(byte[] blob, string name, bool deflated)
    {
        // The blob is laid out as a 12-byte nonce, then the ciphertext, then a 16-byte tag, so it
        // must be at least 28 bytes long. For example, a 1,028-byte blob holds 1,000 bytes of
        // ciphertext.
        var nonce = blob.AsSpan(0, 12);
        var tag = blob.AsSpan(blob.Length - 16);
        var ct = blob.AsSpan(12, blob.Length - 28);
        var plain = new byte[ct.Length];
        using (var aes = new AesGcm(_key, 16))
            aes.Decrypt(nonce, ct, tag, plain, Encoding.UTF8.GetBytes(Id + "|" + name));
        if (!deflated) return plain;
        using var inflate = new ZLibStream(new MemoryStream(plain), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        inflate.CopyTo(ms);
        return ms.ToArray();
    }

    /// The build index, populated once from the pack into a shared in-memory database that a
    /// keeper connection holds open; every call returns a new connection to it.
    public SqliteConnection OpenIndex()
    {
        lock (Gate)
        {
            // The shared in-memory database lives only while at least one connection to it is
            // open. The keeper stays open, so the index is built once per pack id while it is held.
            if (_keeper == null)
            {
                var db = new SqliteConnection(ConnectionString);
                db.Open();
                using (var probe = db.CreateCommand())
                {
                    probe.CommandText = "SELECT count(*) FROM sqlite_master WHERE name = 'search'";
                    if (Convert.ToInt64(probe.ExecuteScalar()) == 0) BuildIndex(db);
                }
                _keeper = db;
            }
        }
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        return conn;
    }

    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = "ravepack-" + Id, Mode = SqliteOpenMode.Memory, Cache = SqliteCacheMode.Shared,
    }.ToString();

    private void BuildIndex(SqliteConnection db)
    {
        using (var c = db.CreateCommand())
        {
            c.CommandText = """
                CREATE TABLE metadata(key TEXT PRIMARY KEY, value TEXT NOT NULL);
                CREATE TABLE documents(id TEXT PRIMARY KEY, path TEXT, sha256 TEXT, bytes INTEGER, mtime_ns INTEGER, title TEXT, categories TEXT,
                  status TEXT, units INTEGER, empty_units INTEGER, chunk_count INTEGER, error TEXT, scope TEXT);
                CREATE TABLE chunks(id TEXT PRIMARY KEY, document_id TEXT NOT NULL, locator TEXT NOT NULL, text TEXT NOT NULL);
                CREATE VIRTUAL TABLE search USING fts5(chunk_id UNINDEXED, document_id UNINDEXED, title, tags, text, tokenize='unicode61');
                CREATE TABLE chunk_topics(chunk_id TEXT NOT NULL, topic TEXT NOT NULL, evidence TEXT, PRIMARY KEY(chunk_id, topic));
                CREATE TABLE document_topics(document_id TEXT NOT NULL, topic TEXT NOT NULL, basis TEXT, evidence TEXT, PRIMARY KEY(document_id, topic));
                CREATE TABLE pack_docs(document_id TEXT PRIMARY KEY, form TEXT, md TEXT, original TEXT);
                CREATE TABLE pack_pages(document_id TEXT NOT NULL, locator TEXT NOT NULL, entry TEXT NOT NULL, PRIMARY KEY(document_id, locator));
                """;
            c.ExecuteNonQuery();
        }

        // Everything is committed in one transaction, so a parse failure leaves no rows loaded.
        using var tx = db.BeginTransaction();
        foreach (var table in new[] { "metadata", "documents", "chunks", "chunk_topics", "document_topics", "pack_docs", "pack_pages" })
        {
            var text = Text("index/" + table + ".jsonl");
            // A missing or empty table file leaves that table empty.
            if (string.IsNullOrEmpty(text)) continue;
            SqliteCommand? insert = null;
            string[]? columns = null;
            foreach (var line in text.Split('\n'))
            {
                // Empty lines, such as the one after a trailing newline, are skipped.
                if (line.Length == 0) continue;
                using var doc = JsonDocument.Parse(line);
                if (insert == null)
                {
                    // The column list comes from the first non-empty line. Later lines that lack a
                    // column insert NULL for it, and keys that are not in that list are ignored.
                    columns = doc.RootElement.EnumerateObject().Select(p => p.Name).ToArray();
                    insert = db.CreateCommand();
                    insert.Transaction = tx;
                    // Column names are quoted with doubled inner quotes, and values are bound as
                    // parameters. INSERT OR REPLACE keeps the last line for a duplicate primary
                    // key.
                    insert.CommandText = $"INSERT OR REPLACE INTO {table}({string.Join(",", columns.Select(n => "\"" + n.Replace("\"", "\"\"") + "\""))}) VALUES ({string.Join(",", columns.Select((_, i) => "$p" + i))})";
                    for (var i = 0; i < columns.Length; i++) insert.Parameters.Add(new SqliteParameter("$p" + i, null));
                }
                for (var i = 0; i < columns!.Length; i++)
                {
                    var v = doc.RootElement.TryGetProperty(columns[i], out var x) ? x : default;
                    insert.Parameters[i].Value = v.ValueKind switch
                    {
                        JsonValueKind.String => v.GetString(),
                        JsonValueKind.Number => v.TryGetInt64(out var l) ? (object)l : v.GetDouble(),
                        JsonValueKind.Null or JsonValueKind.Undefined => DBNull.Value,
                        _ => v.GetRawText(),
                    };
                }
                insert.ExecuteNonQuery();
            }
            insert?.Dispose();
        }
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            // The full-text index is filled only after chunks and documents are loaded, inside the
            // same transaction. Chunks with no matching document are left out, and the categories
            // of a document become space-separated tags.
            c.CommandText = """
                INSERT INTO search(chunk_id, document_id, title, tags, text)
                SELECT c.id, c.document_id, d.title, COALESCE((SELECT group_concat(j.value, ' ') FROM json_each(d.categories) j), ''), c.text
                FROM chunks c JOIN documents d ON d.id = c.document_id
                """;
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }
}
