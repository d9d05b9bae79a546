/*
 * Keeps a capture history and one settings record in a single SQLite connection that every method
 * shares, serialising database work on one lock. Add writes a sealed row and then a sealed
 * thumbnail file named after the new row id. List, Thumbnail and ExportText open that sealed data
 * again and skip anything that fails to open or parse. Prune and Delete remove rows together with
 * their thumbnails. DeleteAllHistory wipes rows, the WAL and thumbnails before renewing the vault.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Glean.Core;

/// <summary>
/// The capture history and the saved settings, kept in a SQLite file. Settings are
/// stored as JSON; each entry and its thumbnail are sealed by the vault before they
/// are written, so the database and the thumbnail folder hold sealed data.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// The one connection every method uses; commands on it only run while holding _gate.
    /// </summary>
    readonly SqliteConnection _c;
    readonly object _gate = new();
    /// <summary>
    /// Cached settings: once LoadSettings has filled it, later calls return this same instance, and
    /// Save replaces it.
    /// </summary>
    Settings? _settings;

    public Vault Vault { get; }

    public Db()
    {
        // The data folder must exist before SQLite can create the database file in it.
        Paths.EnsureDataDir();
        Vault = new Vault();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile, Pooling = false }.ToString());
        _c.Open();
        // secure_delete makes SQLite overwrite deleted content, so erased entries do not linger in
        // free pages.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA secure_delete=ON;");
        Exec("CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL)");
        // AUTOINCREMENT stops ids from being reused and keeps its counter in sqlite_sequence,
        // which DeleteAllHistory clears.
        Exec("CREATE TABLE IF NOT EXISTS grabs (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, data BLOB NOT NULL)");
        Exec("CREATE INDEX IF NOT EXISTS grabs_ts ON grabs(ts)");
    }

    /// <summary>
    /// The lock is re-entrant, so callers that already hold _gate can still use this.
    /// </summary>
    void Exec(string sql, params (string key, object value)[] args)
    {
        lock (_gate)
        {
            using var c = _c.CreateCommand();
            c.CommandText = sql;
            foreach (var (key, value) in args) c.Parameters.AddWithValue(key, value);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>The saved settings, or defaults on first run, or if the stored copy can't be read.</summary>
    public Settings LoadSettings()
    {
        lock (_gate)
        {
            if (_settings is not null) return _settings;
            using var c = _c.CreateCommand();
            c.CommandText = "SELECT value FROM settings WHERE key = 'settings'";
            try { _settings = c.ExecuteScalar() is string json ? JsonSerializer.Deserialize<Settings>(json) : null; }
            catch (JsonException e) { Log.Write("Settings could not be read and were reset: " + e.Message); }
            _settings ??= new Settings();
            // TryAdd keeps any saved hotkey and adds an empty one only for modes that have none.
            foreach (var (mode, _) in Modes.All) _settings.Hotkeys.TryAdd(mode, new());
            return _settings;
        }
    }

    public void Save(Settings s)
    {
        _settings = s;
        Exec("INSERT INTO settings (key, value) VALUES ('settings', $v) ON CONFLICT(key) DO UPDATE SET value = $v",
             ("$v", JsonSerializer.Serialize(s)));
    }

    /// <summary>
    /// For example, id 42 maps to "42.thumb" in the thumbnail folder.
    /// </summary>
    static string ThumbFile(long id) => Path.Combine(Paths.ThumbsDir, id + ".thumb");

    public long Add(Entry e, byte[]? thumbnailPng)
    {
        lock (_gate)
        {
            using var c = _c.CreateCommand();
            // Both statements run under the lock, so last_insert_rowid is this insert's id.
            c.CommandText = "INSERT INTO grabs (ts, data) VALUES ($ts, $data); SELECT last_insert_rowid()";
            c.Parameters.AddWithValue("$ts", e.Timestamp);
            c.Parameters.AddWithValue("$data", Vault.Seal(JsonSerializer.SerializeToUtf8Bytes(e)));
            e.Id = (long)c.ExecuteScalar()!;
        }
        // The thumbnail is written after the row, because its file name needs the new id.
        if (thumbnailPng is not null)
        {
            Directory.CreateDirectory(Paths.ThumbsDir);
            File.WriteAllBytes(ThumbFile(e.Id), Vault.Seal(thumbnailPng));
        }
        return e.Id;
    }

    Entry? Read(SqliteDataReader r)
    {
        var id = r.GetInt64(0);
        var ts = r.GetInt64(1);
        // A row the vault cannot open is skipped by callers instead of raising an error.
        if (Vault.Open((byte[])r[2]) is not { } json) return null;
        // The id and timestamp come from the row's columns and override whatever the sealed JSON
        // held.
        try { var e = JsonSerializer.Deserialize<Entry>(json); if (e is not null) { e.Id = id; e.Timestamp = ts; } return e; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Every entry, newest first. Rows are decoded inside the loop and either
    /// matched or dropped, so a filtered view never holds the whole database's
    /// plaintext: the list only ever keeps what it will actually display.
    /// </summary>
    public List<Entry> List(string? search = null, int limit = 0)
    {
        var all = new List<Entry>();
        lock (_gate)
        {
            using var c = _c.CreateCommand();
            c.CommandText = "SELECT id, ts, data FROM grabs ORDER BY ts DESC, id DESC";
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var e = Read(r);
                if (e is null) continue;
                // A blank search matches every entry, and a limit of 0 means no cap.
                if (!string.IsNullOrWhiteSpace(search)
                    && !e.Text.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                    && !e.App.Contains(search, StringComparison.CurrentCultureIgnoreCase)) continue;
                all.Add(e);
                if (limit > 0 && all.Count >= limit) break;
            }
        }
        return all;
    }

    public int Count()
    {
        // This counts every row, including ones List would skip, so it can exceed List().Count.
        lock (_gate) { using var c = _c.CreateCommand(); c.CommandText = "SELECT COUNT(*) FROM grabs"; return Convert.ToInt32(c.ExecuteScalar()); }
    }

    public byte[]? Thumbnail(long id)
    {
        try { var f = ThumbFile(id); return File.Exists(f) ? Vault.Open(File.ReadAllBytes(f)) : null; }
        catch (IOException) { return null; }
    }

    public void Delete(long id)
    {
        Exec("DELETE FROM grabs WHERE id = $id", ("$id", id));
        // A missing thumbnail file is not an error here.
        try { File.Delete(ThumbFile(id)); } catch (IOException) { }
    }

    public int Prune(Settings s)
    {
        if (s.KeepDays <= 0) return 0;
        // With KeepDays 30, the cutoff is now minus 2,592,000,000 ms.
        var cutoff = Fmt.NowMs - s.KeepDays * 86_400_000L;
        var ids = new List<long>();
        lock (_gate)
        {
            using var c = _c.CreateCommand();
            c.CommandText = "SELECT id FROM grabs WHERE ts < $t";
            c.Parameters.AddWithValue("$t", cutoff);
            using var r = c.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        // Deletion happens after the reader is closed, and it goes through Delete so thumbnails go
        // too.
        foreach (var id in ids) Delete(id);
        return ids.Count;
    }

    /// <summary>
    /// Erases the whole history: the rows, the sqlite_sequence row, the WAL
    /// (checkpoint and vacuum) and the thumbnail folder, then renews the vault.
    /// </summary>
    public void DeleteAllHistory()
    {
        Exec("DELETE FROM grabs");
        // This resets the AUTOINCREMENT counter, so new ids start again from 1.
        Exec("DELETE FROM sqlite_sequence WHERE name = 'grabs'");
        // Holding the lock keeps other commands out between the checkpoints and the VACUUM.
        lock (_gate)
        {
            Exec("PRAGMA wal_checkpoint(TRUNCATE)");
            Exec("VACUUM");
            // The second checkpoint truncates the WAL that VACUUM itself wrote.
            Exec("PRAGMA wal_checkpoint(TRUNCATE)");
        }
        try { if (Directory.Exists(Paths.ThumbsDir)) Directory.Delete(Paths.ThumbsDir, true); }
        catch (IOException e) { Log.Write("Thumbnails could not all be removed: " + e.Message); }
        // The vault is renewed only after the sealed data is gone.
        Vault.Renew();
        Log.Write("All history deleted.");
    }

    /// <summary>History as a plain-text file, one entry after another. Returns how many.</summary>
    public int ExportText(string file)
    {
        var all = List();
        // List returns newest first, so the export reverses it to oldest first.
        all.Reverse();
        using var w = new StreamWriter(file, false, new UTF8Encoding(true));
        w.WriteLine($"Glean history, exported {DateTime.Now:d MMM yyyy HH:mm}. {Fmt.Count(all.Count, "grab", "grabs")}.");
        foreach (var e in all)
        {
            w.WriteLine();
            w.WriteLine($"--- {Fmt.Local(e.Timestamp):yyyy-MM-dd HH:mm}{(e.App.Length > 0 ? "  |  " + e.App : "")} ---");
            // Line endings are normalised: CR is removed, then each LF becomes the platform
            // newline.
            w.WriteLine(e.Text.Replace("\r", "").Replace("\n", Environment.NewLine));
        }
        return all.Count;
    }

    /// <summary>
    /// The lock stops the connection from closing while a command is running.
    /// </summary>
    public void Dispose() { lock (_gate) _c.Dispose(); }
}
