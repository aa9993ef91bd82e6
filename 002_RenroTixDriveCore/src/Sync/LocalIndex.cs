/*
 * Persists sync state in one SQLite file: a snapshot of each path's remote and local metadata, a
 * key/value meta table that holds the delta cursor, pending resumable uploads, and a rolling
 * activity log. The constructor opens a single connection, and every method that touches it takes
 * the same lock, so calls from several threads run one at a time. Path-prefix queries (Children,
 * subtree Remove, Rename) escape LIKE wildcards with a backslash, so names containing % or _ match
 * literally. Dispose closes the shared connection, so nothing else should be called after it.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RenroTix.Drive.Core.Sync;

/// <summary>
/// SQLite-backed local index: the last-sync snapshot against which new edits are detected and from which
/// the delta cursor resumes after a restart. Primary key = path. Access is serialized with a lock.
/// </summary>
public sealed class LocalIndex : IDisposable
{
    readonly SqliteConnection _db;
    readonly object _lock = new();
    public string DatabasePath { get; }
    /// <summary>
    /// The column order must match the ordinal reads in Read; reordering or adding a column here
    /// without updating Read shifts every field.
    /// </summary>
    const string Cols = "path,is_dir,remote_size,remote_hash,remote_mtime,remote_rev,local_size,local_mtime,local_hash,pinned";

    public LocalIndex(string databasePath)
    {
        DatabasePath = databasePath;
        // Creates the parent folder so that ReadWriteCreate mode can create the file;
        // GetDirectoryName gives null for a path with no directory part, so the path needs one.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared }.ToString());
        _db.Open();
        // WAL mode lets readers run alongside a writer, and synchronous=NORMAL uses fewer fsyncs
        // at some risk to the last commits on power loss.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
        // Tables are created only when absent, so existing data survives restarts, but a changed
        // column list will not alter a file that already exists.
        Exec(@"CREATE TABLE IF NOT EXISTS entries (
            path TEXT PRIMARY KEY, is_dir INTEGER NOT NULL DEFAULT 0,
            remote_size INTEGER NOT NULL DEFAULT 0, remote_hash TEXT NULL, remote_mtime INTEGER NOT NULL DEFAULT 0, remote_rev INTEGER NOT NULL DEFAULT 0,
            local_size INTEGER NOT NULL DEFAULT 0, local_mtime INTEGER NOT NULL DEFAULT 0, local_hash TEXT NULL, pinned INTEGER NOT NULL DEFAULT 0);
          CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
          CREATE TABLE IF NOT EXISTS uploads (path TEXT PRIMARY KEY, upload_id TEXT NOT NULL, size INTEGER NOT NULL, hash TEXT NOT NULL, updated_at INTEGER NOT NULL);
          CREATE TABLE IF NOT EXISTS activity (id INTEGER PRIMARY KEY AUTOINCREMENT, at INTEGER NOT NULL, kind TEXT NOT NULL, path TEXT NOT NULL, detail TEXT NULL);");
    }

    void Exec(string sql) { lock (_lock) { using var c = _db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); } }

    public string? GetMeta(string key)
    {
        // ExecuteScalar yields null when no row matches, and the `as string` cast passes that
        // through, so a missing key returns null.
        lock (_lock) { using var c = _db.CreateCommand(); c.CommandText = "SELECT value FROM meta WHERE key=$k"; c.Parameters.AddWithValue("$k", key); return c.ExecuteScalar() as string; }
    }
    public void SetMeta(string key, string value)
    {
        lock (_lock) { using var c = _db.CreateCommand(); c.CommandText = "INSERT INTO meta(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value"; c.Parameters.AddWithValue("$k", key); c.Parameters.AddWithValue("$v", value); c.ExecuteNonQuery(); }
    }
    /// <summary>Delta cursor we resume from. 0 = cold start.</summary>
    public long Cursor { get => long.TryParse(GetMeta("cursor"), out var v) ? v : 0; set => SetMeta("cursor", value.ToString()); }

    /// <summary>
    /// Flags are stored as 0/1 and only 1 reads as true; the hash columns are nullable and map to
    /// null.
    /// </summary>
    static IndexEntry Read(SqliteDataReader r) => new()
    {
        Path = r.GetString(0), IsDir = r.GetInt64(1) == 1, RemoteSize = r.GetInt64(2), RemoteHash = r.IsDBNull(3) ? null : r.GetString(3), RemoteMtime = r.GetInt64(4), RemoteRev = r.GetInt64(5),
        LocalSize = r.GetInt64(6), LocalMtimeTicks = r.GetInt64(7), LocalHash = r.IsDBNull(8) ? null : r.GetString(8), Pinned = r.GetInt64(9) == 1,
    };

    public IndexEntry? Get(string path)
    {
        // Returns null when the path has no row; paths are compared exactly as stored.
        lock (_lock) { using var c = _db.CreateCommand(); c.CommandText = "SELECT " + Cols + " FROM entries WHERE path=$p"; c.Parameters.AddWithValue("$p", path); using var r = c.ExecuteReader(); return r.Read() ? Read(r) : null; }
    }
    public List<IndexEntry> All()
    {
        // Loads every entry into memory, sorted by path.
        lock (_lock) { var o = new List<IndexEntry>(); using var c = _db.CreateCommand(); c.CommandText = "SELECT " + Cols + " FROM entries ORDER BY path"; using var r = c.ExecuteReader(); while (r.Read()) o.Add(Read(r)); return o; }
    }
    /// <summary>Direct children of a folder.</summary>
    public List<IndexEntry> Children(string dir)
    {
        // The root is the empty string and gets an empty prefix; any other folder, such as "docs",
        // gets a trailing slash ("docs/") so that "docsX" is not matched.
        var isRoot = dir == ""; var pfx = isRoot ? "" : dir + "/";
        lock (_lock)
        {
            var o = new List<IndexEntry>();
            using var c = _db.CreateCommand();
            // For dir "a_b", $like becomes "a\_b/%", which matches "a_b/x" and "a_b/x/y", and
            // $deep becomes "a\_b/%/%", which drops "a_b/x/y", leaving only direct children. At
            // the root, "%" minus "%/%" leaves the top-level paths. Folders sort first.
            c.CommandText = "SELECT " + Cols + " FROM entries WHERE path LIKE $like ESCAPE '\\' AND path NOT LIKE $deep ESCAPE '\\' ORDER BY is_dir DESC, path";
            // Backslashes are escaped first so that the escapes added for % and _ are not doubled.
            var esc = pfx.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
            c.Parameters.AddWithValue("$like", esc + "%"); c.Parameters.AddWithValue("$deep", esc + "%/%");
            using var r = c.ExecuteReader(); while (r.Read()) o.Add(Read(r));
            return o;
        }
    }
    public void Upsert(IndexEntry e)
    {
        lock (_lock)
        {
            using var c = _db.CreateCommand();
            // Every column is overwritten on conflict, so callers must pass a complete entry; any
            // field left at its default replaces the stored value.
            c.CommandText = @"INSERT INTO entries(path,is_dir,remote_size,remote_hash,remote_mtime,remote_rev,local_size,local_mtime,local_hash,pinned)
                VALUES($p,$d,$rs,$rh,$rm,$rr,$ls,$lm,$lh,$pin)
                ON CONFLICT(path) DO UPDATE SET is_dir=excluded.is_dir, remote_size=excluded.remote_size, remote_hash=excluded.remote_hash, remote_mtime=excluded.remote_mtime,
                remote_rev=excluded.remote_rev, local_size=excluded.local_size, local_mtime=excluded.local_mtime, local_hash=excluded.local_hash, pinned=excluded.pinned";
            c.Parameters.AddWithValue("$p", e.Path); c.Parameters.AddWithValue("$d", e.IsDir ? 1 : 0); c.Parameters.AddWithValue("$rs", e.RemoteSize); c.Parameters.AddWithValue("$rh", (object?)e.RemoteHash ?? DBNull.Value);
            c.Parameters.AddWithValue("$rm", e.RemoteMtime); c.Parameters.AddWithValue("$rr", e.RemoteRev); c.Parameters.AddWithValue("$ls", e.LocalSize); c.Parameters.AddWithValue("$lm", e.LocalMtimeTicks);
            c.Parameters.AddWithValue("$lh", (object?)e.LocalHash ?? DBNull.Value); c.Parameters.AddWithValue("$pin", e.Pinned ? 1 : 0); c.ExecuteNonQuery();
        }
    }
    public void Remove(string path, bool subtree = false)
    {
        lock (_lock)
        {
            using var c = _db.CreateCommand();
            // With subtree, the path itself and everything under "path/" are deleted, but a
            // sibling such as "pathX" is not.
            if (subtree) { c.CommandText = "DELETE FROM entries WHERE path=$p OR path LIKE $like ESCAPE '\\'"; c.Parameters.AddWithValue("$like", path.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "/%"); }
            else c.CommandText = "DELETE FROM entries WHERE path=$p";
            c.Parameters.AddWithValue("$p", path); c.ExecuteNonQuery();
        }
    }
    /// <summary>Re-key a path and its subtree (a move/rename) in the local index.</summary>
    public void Rename(string from, string to)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            using var c = _db.CreateCommand(); c.Transaction = tx;
            // Each matched path keeps its tail after the old prefix: from "a" to "b/c", "a/x"
            // becomes "b/c" || substr("a/x", 2) = "b/c/x". If a new path already exists, the
            // primary key rejects the update, and disposing the uncommitted transaction rolls it
            // back.
            c.CommandText = @"UPDATE entries SET path = $to || substr(path, length($from)+1) WHERE path=$from OR path LIKE $like ESCAPE '\'";
            c.Parameters.AddWithValue("$from", from); c.Parameters.AddWithValue("$to", to); c.Parameters.AddWithValue("$like", from.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "/%");
            c.ExecuteNonQuery(); tx.Commit();
        }
    }
    /// <summary>Files-only count + total bytes.</summary>
    public (long files, long bytes) Totals()
    {
        // Sums remote_size, not local_size; COALESCE turns the NULL sum of an empty table into 0.
        lock (_lock) { using var c = _db.CreateCommand(); c.CommandText = "SELECT COUNT(*), COALESCE(SUM(remote_size),0) FROM entries WHERE is_dir=0"; using var r = c.ExecuteReader(); r.Read(); return (r.GetInt64(0), r.GetInt64(1)); }
    }
    public (string uploadId, long size, string hash)? GetUpload(string path)
    {
        // Returns null when no upload is recorded for the path.
        lock (_lock) { using var c = _db.CreateCommand(); c.CommandText = "SELECT upload_id,size,hash FROM uploads WHERE path=$p"; c.Parameters.AddWithValue("$p", path); using var r = c.ExecuteReader(); return r.Read() ? (r.GetString(0), r.GetInt64(1), r.GetString(2)) : null; }
    }
    /// <summary>Records a resumable upload so it survives a restart.</summary>
    public void SetUpload(string path, string uploadId, long size, string hash)
    {
        lock (_lock) { using var c = _db.CreateCommand();
            c.CommandText = "INSERT INTO uploads(path,upload_id,size,hash,updated_at) VALUES($p,$u,$s,$h,$t) ON CONFLICT(path) DO UPDATE SET upload_id=excluded.upload_id,size=excluded.size,hash=excluded.hash,updated_at=excluded.updated_at";
            c.Parameters.AddWithValue("$p", path); c.Parameters.AddWithValue("$u", uploadId); c.Parameters.AddWithValue("$s", size); c.Parameters.AddWithValue("$h", hash);
            // updated_at is stored in Unix seconds.
            c.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToUnixTimeSeconds()); c.ExecuteNonQuery(); }
    }
    /// <summary>
    /// Deletes the recorded upload for the path; no row matching is not an error.
    /// </summary>
    public void ClearUpload(string path) { lock (_lock) { using var c = _db.CreateCommand(); c.CommandText = "DELETE FROM uploads WHERE path=$p"; c.Parameters.AddWithValue("$p", path); c.ExecuteNonQuery(); } }

    public void LogActivity(string kind, string path, string? detail = null)
    {
        lock (_lock) { using var c = _db.CreateCommand();
            // After each insert, ids below the newest id minus 2000 are deleted. With a newest id
            // of 5000, rows 3000 to 5000 remain, so at most 2001 rows are kept.
            c.CommandText = "INSERT INTO activity(at,kind,path,detail) VALUES($t,$k,$p,$d); DELETE FROM activity WHERE id < (SELECT MAX(id) FROM activity) - 2000";
            c.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToUnixTimeSeconds()); c.Parameters.AddWithValue("$k", kind); c.Parameters.AddWithValue("$p", path); c.Parameters.AddWithValue("$d", (object?)detail ?? DBNull.Value);
            c.ExecuteNonQuery(); }
    }
    public List<(DateTimeOffset at, string kind, string path, string? detail)> RecentActivity(int limit = 50)
    {
        lock (_lock) { var o = new List<(DateTimeOffset, string, string, string?)>();
            // Newest entries come first, by descending id, capped at limit rows.
            using var c = _db.CreateCommand(); c.CommandText = "SELECT at,kind,path,detail FROM activity ORDER BY id DESC LIMIT $n"; c.Parameters.AddWithValue("$n", limit);
            // The at column holds Unix seconds and is turned back into a UTC DateTimeOffset.
            using var r = c.ExecuteReader(); while (r.Read()) o.Add((DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(0)), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3)));
            return o; }
    }

    /// <summary>
    /// Taking the lock makes Dispose wait for any command still running on another thread before it
    /// closes the connection.
    /// </summary>
    public void Dispose() { lock (_lock) _db.Dispose(); }
}
