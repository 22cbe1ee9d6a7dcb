using System.Text.Json;
using Microsoft.Data.Sqlite;
using InstallGuardian.Core;

namespace InstallGuardian.Storage;

/// <summary>Persists baselines and search-indexed results in SQLite.</summary>
public sealed class SqliteSnapshotRepository : ISnapshotRepository
{
    public const int SchemaVersion = 2;
    private const int BusyTimeoutMilliseconds = 10_000;
    /// <summary>
    /// Enum values rendered as comma-separated integers for SQL IN lists; they come from the enum
    /// itself, so they are spliced into the SQL text rather than bound as parameters.
    /// </summary>
    private static readonly string FileItemKinds =
        $"{(int)ItemKind.File}, {(int)ItemKind.Folder}";
    private static readonly string RegistryItemKinds =
        $"{(int)ItemKind.RegistryKey}, {(int)ItemKind.RegistryValue}";
    /// <summary>
    /// Single source of column order for the changes table: InsertChangeSql, SelectChangeColumns
    /// and AddChangeValues all follow it, so adding or moving a column also means updating
    /// AddChangeValues and the ordinals in ReadChange. It lists 29 columns: seven shared ones, six
    /// per file entry and five per registry entry.
    /// </summary>
    private static readonly string[] ChangeColumns =
    [
        "session_id", "item_kind", "change_kind", "path", "path_search", "value_name", "value_name_search",
        "old_file_path", "old_file_is_directory", "old_file_size", "old_file_last_write_utc_ticks",
        "old_file_creation_utc_ticks", "old_file_attributes",
        "new_file_path", "new_file_is_directory", "new_file_size", "new_file_last_write_utc_ticks",
        "new_file_creation_utc_ticks", "new_file_attributes",
        "old_registry_key_path", "old_registry_value_name", "old_registry_value_kind",
        "old_registry_data_present", "old_registry_data",
        "new_registry_key_path", "new_registry_value_name", "new_registry_value_kind",
        "new_registry_data_present", "new_registry_data"
    ];
    private static readonly string InsertChangeSql =
        $"INSERT INTO changes ({string.Join(", ", ChangeColumns)}) VALUES ({string.Join(", ", ChangeColumns.Select(c => "@" + c))});";
    /// <summary>
    /// Drops the owner id and the two lowercased search keys, leaving 26 columns that start at
    /// item_kind, which is ordinal 0 in ReadChange.
    /// </summary>
    private static readonly string SelectChangeColumns = string.Join(", ",
        ChangeColumns.Where(c => c is not ("session_id" or "path_search" or "value_name_search")));
    /// <summary>
    /// Each session row carries two correlated counts of its change rows, split by item kind;
    /// ix_changes_session_item can serve that session_id plus item_kind lookup. Callers append
    /// their own WHERE or ORDER BY clause.
    /// </summary>
    private static readonly string SessionSelect =
        "SELECT s.id, s.name, s.started_utc_ticks, s.stopped_utc_ticks, s.status, s.drives_json, " +
        $"(SELECT COUNT(*) FROM changes c WHERE c.session_id = s.id AND c.item_kind IN ({FileItemKinds})) AS file_change_count, " +
        $"(SELECT COUNT(*) FROM changes c WHERE c.session_id = s.id AND c.item_kind IN ({RegistryItemKinds})) AS registry_change_count " +
        "FROM sessions s";
    /// <summary>
    /// Version 2 schema for an empty database. Baseline tables are WITHOUT ROWID and keyed on
    /// (session_id, seq), so one session's rows sit together and read back in seq order; every
    /// child table cascades on session delete.
    /// </summary>
    private static readonly string[] SchemaStatements =
    [
        """
        CREATE TABLE sessions (
            id INTEGER PRIMARY KEY,
            name TEXT NOT NULL,
            started_utc_ticks INTEGER NOT NULL,
            stopped_utc_ticks INTEGER NULL,
            status INTEGER NOT NULL,
            drives_json TEXT NOT NULL);
        """,
        """
        CREATE TABLE baseline_files (
            session_id INTEGER NOT NULL REFERENCES sessions(id) ON DELETE CASCADE,
            seq INTEGER NOT NULL,
            path TEXT NOT NULL,
            is_directory INTEGER NOT NULL,
            size INTEGER NOT NULL,
            last_write_utc_ticks INTEGER NOT NULL,
            creation_utc_ticks INTEGER NOT NULL,
            attributes INTEGER NOT NULL,
            PRIMARY KEY (session_id, seq)) WITHOUT ROWID;
        """,
        """
        CREATE TABLE baseline_registry (
            session_id INTEGER NOT NULL REFERENCES sessions(id) ON DELETE CASCADE,
            seq INTEGER NOT NULL,
            key_path TEXT NOT NULL,
            value_name TEXT NULL,
            value_kind INTEGER NOT NULL,
            data_present INTEGER NOT NULL,
            data BLOB NULL,
            PRIMARY KEY (session_id, seq)) WITHOUT ROWID;
        """,
        """
        CREATE TABLE changes (
            id INTEGER PRIMARY KEY,
            session_id INTEGER NOT NULL REFERENCES sessions(id) ON DELETE CASCADE,
            item_kind INTEGER NOT NULL,
            change_kind INTEGER NOT NULL,
            path TEXT NOT NULL,
            path_search TEXT NOT NULL,
            value_name TEXT NULL,
            value_name_search TEXT NULL,
            old_file_path TEXT NULL,
            old_file_is_directory INTEGER NULL,
            old_file_size INTEGER NULL,
            old_file_last_write_utc_ticks INTEGER NULL,
            old_file_creation_utc_ticks INTEGER NULL,
            old_file_attributes INTEGER NULL,
            new_file_path TEXT NULL,
            new_file_is_directory INTEGER NULL,
            new_file_size INTEGER NULL,
            new_file_last_write_utc_ticks INTEGER NULL,
            new_file_creation_utc_ticks INTEGER NULL,
            new_file_attributes INTEGER NULL,
            old_registry_key_path TEXT NULL,
            old_registry_value_name TEXT NULL,
            old_registry_value_kind INTEGER NULL,
            old_registry_data_present INTEGER NULL,
            old_registry_data BLOB NULL,
            new_registry_key_path TEXT NULL,
            new_registry_value_name TEXT NULL,
            new_registry_value_kind INTEGER NULL,
            new_registry_data_present INTEGER NULL,
            new_registry_data BLOB NULL);
        """,
        "CREATE INDEX ix_changes_session_path ON changes(session_id, path, value_name);",
        "CREATE INDEX ix_changes_session_item ON changes(session_id, item_kind);"
    ];
    /// <summary>
    /// Rebuilds both baseline tables into the version 2 layout, copying each old row's rowid into
    /// seq so ORDER BY seq keeps the previous rowid order; each table is copied, the old one
    /// dropped and the copy renamed to the old name.
    /// </summary>
    private static readonly string[] MigrateV1ToV2Statements =
    [
        """
        CREATE TABLE baseline_files_v2 (
            session_id INTEGER NOT NULL REFERENCES sessions(id) ON DELETE CASCADE,
            seq INTEGER NOT NULL,
            path TEXT NOT NULL,
            is_directory INTEGER NOT NULL,
            size INTEGER NOT NULL,
            last_write_utc_ticks INTEGER NOT NULL,
            creation_utc_ticks INTEGER NOT NULL,
            attributes INTEGER NOT NULL,
            PRIMARY KEY (session_id, seq)) WITHOUT ROWID;
        """,
        """
        INSERT INTO baseline_files_v2 (session_id, seq, path, is_directory, size, last_write_utc_ticks, creation_utc_ticks, attributes)
            SELECT session_id, rowid, path, is_directory, size, last_write_utc_ticks, creation_utc_ticks, attributes FROM baseline_files;
        """,
        "DROP TABLE baseline_files;",
        "ALTER TABLE baseline_files_v2 RENAME TO baseline_files;",
        """
        CREATE TABLE baseline_registry_v2 (
            session_id INTEGER NOT NULL REFERENCES sessions(id) ON DELETE CASCADE,
            seq INTEGER NOT NULL,
            key_path TEXT NOT NULL,
            value_name TEXT NULL,
            value_kind INTEGER NOT NULL,
            data_present INTEGER NOT NULL,
            data BLOB NULL,
            PRIMARY KEY (session_id, seq)) WITHOUT ROWID;
        """,
        """
        INSERT INTO baseline_registry_v2 (session_id, seq, key_path, value_name, value_kind, data_present, data)
            SELECT session_id, rowid, key_path, value_name, value_kind, data_present, data FROM baseline_registry;
        """,
        "DROP TABLE baseline_registry;",
        "ALTER TABLE baseline_registry_v2 RENAME TO baseline_registry;"
    ];

    /// <summary>
    /// Built once in the constructor; every connection opened later uses it.
    /// </summary>
    private readonly string _connectionString;

    public SqliteSnapshotRepository(string databasePath)
    {
        // GetFullPath resolves a relative path against the current directory now, so later
        // connections keep using the same file even if the working directory changes.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var fullPath = Path.GetFullPath(databasePath);
        var directory = Path.GetDirectoryName(fullPath);
        // Creates any missing parent folders because SQLite creates the database file but not its
        // directory; GetDirectoryName returns null for a root path, which is skipped.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            // Keep only one connection so transient SQLite locks never invalidate
            // a cached prepared statement during a large write or enumeration.
            Pooling = false
        }.ToString();
        // Schema creation or migration runs before the object is usable, so a failure here, such
        // as an unsupported version, surfaces from the constructor.
        Initialize();
    }

    /// <summary>
    /// Inserts a new session in the Preparing state with no stop time and returns its generated id.
    /// </summary>
    public long CreateSession(string name, IReadOnlyList<string> drives)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(drives);

        using var connection = OpenConnection();
        // The drive list is stored as a JSON string array that ReadSession deserializes back.
        ExecuteNonQuery(connection, null,
            """
            INSERT INTO sessions (name, started_utc_ticks, stopped_utc_ticks, status, drives_json)
            VALUES (@name, @started, NULL, @status, @drives);
            """,
            ("@name", name),
            ("@started", DateTime.UtcNow.Ticks),
            ("@status", (long)SessionStatus.Preparing),
            ("@drives", JsonSerializer.Serialize(drives)));
        // last_insert_rowid is tracked per connection, so it must run on the same connection as
        // the insert; sessions.id is an INTEGER PRIMARY KEY, so that rowid is the session id.
        return Convert.ToInt64(ExecuteScalar(
            connection,
            null,
            "SELECT last_insert_rowid();"));
    }

    public void SetStatus(long sessionId, SessionStatus status)
    {
        using var connection = OpenConnection();
        // ExecuteNonQuery returns the affected row count; zero means no session has this id, which
        // is reported instead of ignored.
        if (ExecuteNonQuery(connection, null,
            "UPDATE sessions SET status = @status WHERE id = @id;",
            ("@status", (long)status),
            ("@id", sessionId)) == 0)
        {
            throw new InvalidOperationException($"Session {sessionId} does not exist.");
        }
    }

    public void CompleteSession(long sessionId)
    {
        using var connection = OpenConnection();
        // The status update and both baseline deletes commit together; if the throw below runs,
        // the transaction is disposed uncommitted and nothing changes.
        using var transaction = connection.BeginTransaction();
        if (ExecuteNonQuery(connection, transaction,
            "UPDATE sessions SET status = @status, stopped_utc_ticks = @stopped WHERE id = @id;",
            ("@status", (long)SessionStatus.Ready),
            ("@stopped", DateTime.UtcNow.Ticks),
            ("@id", sessionId)) == 0)
        {
            throw new InvalidOperationException($"Session {sessionId} does not exist.");
        }

        // Ready sessions access their indexed diff, not the raw before/after
        // baselines. Remove the redundant copies now; the stored change rows
        // remain intact.
        ExecuteNonQuery(connection, transaction, "DELETE FROM baseline_files WHERE session_id = @id;",
            ("@id", sessionId));
        ExecuteNonQuery(connection, transaction, "DELETE FROM baseline_registry WHERE session_id = @id;",
            ("@id", sessionId));
        transaction.Commit();

        // Runs after the commit because VACUUM cannot run inside an open transaction; its failure
        // never undoes the completed session.
        TryReclaimSpace();
    }

    public IReadOnlyList<SnapshotSession> ListSessions()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Newest first; id breaks ties between sessions started in the same tick.
        command.CommandText = SessionSelect + " ORDER BY s.started_utc_ticks DESC, s.id DESC;";

        var sessions = new List<SnapshotSession>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) sessions.Add(ReadSession(reader));
        return sessions;
    }

    public SnapshotSession? GetSession(long sessionId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SessionSelect + " WHERE s.id = @id;";
        command.Parameters.AddWithValue("@id", sessionId);
        using var reader = command.ExecuteReader();
        // Returns null when no row matches rather than throwing.
        return reader.Read() ? ReadSession(reader) : null;
    }

    public void DeleteSession(long sessionId)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Children are deleted before the session row inside one transaction, so the delete is all
        // or nothing and no remaining row references a removed session. An unknown id affects no
        // rows and does not throw.
        ExecuteNonQuery(connection, transaction, "DELETE FROM changes WHERE session_id = @id;", ("@id", sessionId));
        ExecuteNonQuery(connection, transaction, "DELETE FROM baseline_files WHERE session_id = @id;", ("@id", sessionId));
        ExecuteNonQuery(connection, transaction, "DELETE FROM baseline_registry WHERE session_id = @id;", ("@id", sessionId));
        ExecuteNonQuery(connection, transaction, "DELETE FROM sessions WHERE id = @id;", ("@id", sessionId));
        transaction.Commit();
        TryReclaimSpace();
    }

    /// <summary>
    /// Appends a batch of file rows for a session in one transaction, continuing the session's seq
    /// numbering so repeated calls keep their combined order.
    /// </summary>
    public void SaveBaselineFiles(long sessionId, IEnumerable<FileEntry> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Example: if the session already has seq 0 to 4, this batch starts at 5; for a session
        // with no rows it starts at 0.
        long sequence = NextBaselineSeq(connection, transaction, "baseline_files", sessionId);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO baseline_files
                (session_id, seq, path, is_directory, size, last_write_utc_ticks, creation_utc_ticks, attributes)
            VALUES (@session_id, @seq, @path, @is_directory, @size, @last_write, @creation, @attributes);
            """;
        // Parameters are added once with placeholder values and only their Value changes per row,
        // so the statement is prepared once and reused for every entry.
        command.Parameters.AddWithValue("@session_id", sessionId);
        var seq = command.Parameters.AddWithValue("@seq", 0L);
        var path = command.Parameters.AddWithValue("@path", string.Empty);
        var directory = command.Parameters.AddWithValue("@is_directory", 0L);
        var size = command.Parameters.AddWithValue("@size", 0L);
        var write = command.Parameters.AddWithValue("@last_write", 0L);
        var creation = command.Parameters.AddWithValue("@creation", 0L);
        var attributes = command.Parameters.AddWithValue("@attributes", 0L);
        command.Prepare();
        // The input sequence is enumerated inside the open transaction; if it throws, the
        // transaction is disposed uncommitted and none of the batch is kept.
        foreach (var file in files)
        {
            seq.Value = sequence++;
            path.Value = file.Path;
            directory.Value = file.IsDirectory ? 1L : 0L;
            size.Value = file.Size;
            write.Value = file.LastWriteUtcTicks;
            creation.Value = file.CreationUtcTicks;
            // Attributes are widened to long for storage and narrowed back to int when read.
            attributes.Value = (long)file.Attributes;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Same pattern as SaveBaselineFiles, for registry entries.
    /// </summary>
    public void SaveBaselineRegistry(long sessionId, IEnumerable<RegistryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        long sequence = NextBaselineSeq(connection, transaction, "baseline_registry", sessionId);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO baseline_registry
                (session_id, seq, key_path, value_name, value_kind, data_present, data)
            VALUES (@session_id, @seq, @key_path, @value_name, @value_kind, @data_present, @data);
            """;
        command.Parameters.AddWithValue("@session_id", sessionId);
        var seq = command.Parameters.AddWithValue("@seq", 0L);
        var keyPath = command.Parameters.AddWithValue("@key_path", string.Empty);
        var valueName = command.Parameters.AddWithValue("@value_name", DBNull.Value);
        var valueKind = command.Parameters.AddWithValue("@value_kind", 0L);
        var dataPresent = command.Parameters.AddWithValue("@data_present", 0L);
        var data = command.Parameters.AddWithValue("@data", DBNull.Value);
        command.Prepare();
        foreach (var entry in entries)
        {
            seq.Value = sequence++;
            keyPath.Value = entry.KeyPath;
            // A null value name is stored as SQL NULL through DBNull.
            valueName.Value = (object?)entry.ValueName ?? DBNull.Value;
            valueKind.Value = (long)entry.ValueKind;
            // data_present records whether Data was null apart from the blob itself, so ReadData
            // can tell missing data from an empty array.
            dataPresent.Value = entry.Data is not null ? 1L : 0L;
            data.Value = (object?)entry.Data ?? DBNull.Value;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Iterator method: the connection opens only when enumeration starts and stays open until
    /// enumeration completes or the enumerator is disposed.
    /// </summary>
    public IEnumerable<FileEntry> ReadBaselineFiles(long sessionId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT path, is_directory, size, last_write_utc_ticks, creation_utc_ticks, attributes
            FROM baseline_files WHERE session_id = @session_id ORDER BY seq;
            """;
        command.Parameters.AddWithValue("@session_id", sessionId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Ordinals follow the SELECT column order; is_directory is stored as 0 or 1, so any
            // nonzero value reads as true.
            yield return new FileEntry(
                reader.GetString(0),
                reader.GetInt64(1) != 0,
                reader.GetInt64(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                (int)reader.GetInt64(5));
        }
    }

    /// <summary>
    /// Iterator like ReadBaselineFiles; rows return in seq order, which is the order they were
    /// saved.
    /// </summary>
    public IEnumerable<RegistryEntry> ReadBaselineRegistry(long sessionId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT key_path, value_name, value_kind, data_present, data
            FROM baseline_registry WHERE session_id = @session_id ORDER BY seq;
            """;
        command.Parameters.AddWithValue("@session_id", sessionId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            yield return new RegistryEntry(
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                reader.GetInt32(2),
                ReadData(reader, 3, 4));
        }
    }

    /// <summary>
    /// Writes change rows with one prepared insert over all 29 columns in a single transaction.
    /// </summary>
    public void SaveChanges(long sessionId, IEnumerable<Change> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = InsertChangeSql;
        var parameters = new SqliteParameter[ChangeColumns.Length];
        for (int i = 0; i < ChangeColumns.Length; i++)
            parameters[i] = command.Parameters.AddWithValue("@" + ChangeColumns[i], DBNull.Value);
        command.Prepare();

        var values = new List<object?>(ChangeColumns.Length);
        foreach (var change in changes)
        {
            values.Clear();
            AddChangeValues(values, sessionId, change);
            // values holds one entry per ChangeColumns position in the same order, so index i
            // feeds parameter i; nulls become SQL NULL.
            for (int i = 0; i < parameters.Length; i++) parameters[i].Value = values[i] ?? DBNull.Value;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Returns one page of matching changes; offset and limit must be non-negative.
    /// </summary>
    public IReadOnlyList<Change> GetChanges(long sessionId, ChangeFilter filter, int offset, int limit)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(limit);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // BuildChangeWhere both returns the clause text and adds its parameters to this command,
        // so it must run on the same command that executes the query.
        string where = BuildChangeWhere(command, sessionId, filter);
        // Sorting by path, value_name and then the unique id gives a total order, so consecutive
        // pages neither repeat nor skip rows; SQLite sorts NULL value names before any text.
        command.CommandText =
            $"SELECT {SelectChangeColumns} FROM changes WHERE {where} " +
            "ORDER BY path, value_name, id LIMIT @limit OFFSET @offset;";
        command.Parameters.AddWithValue("@limit", (long)limit);
        command.Parameters.AddWithValue("@offset", (long)offset);

        // Caps the initial capacity so a large limit does not preallocate a big list; e.g. limit
        // 50 reserves 50, limit 100000 reserves 1024.
        var result = new List<Change>(Math.Min(limit, 1024));
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(ReadChange(reader));
        return result;
    }

    /// <summary>
    /// Uses the same WHERE as GetChanges, so the total matches the rows GetChanges pages through
    /// for the same filter.
    /// </summary>
    public int CountChanges(long sessionId, ChangeFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        string where = BuildChangeWhere(command, sessionId, filter);
        command.CommandText = "SELECT COUNT(*) FROM changes WHERE " + where + ";";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Streams every change of a session without paging, in the same order as GetChanges; the
    /// connection stays open while enumerating.
    /// </summary>
    public IEnumerable<Change> EnumerateChanges(long sessionId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            $"SELECT {SelectChangeColumns} FROM changes WHERE session_id = @session_id ORDER BY path, value_name, id;";
        command.Parameters.AddWithValue("@session_id", sessionId);
        using var reader = command.ExecuteReader();
        while (reader.Read()) yield return ReadChange(reader);
    }

    /// <summary>
    /// Opens a fresh connection and applies the settings SQLite keeps per connection, disposing it
    /// if any step fails so no open handle reaches the caller.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            connection.Open();
            ExecuteNonQuery(connection, null, $"PRAGMA busy_timeout = {BusyTimeoutMilliseconds};");
            // Foreign keys are off by default on each SQLite connection; without this the ON
            // DELETE CASCADE clauses would not apply.
            ExecuteNonQuery(connection, null, "PRAGMA foreign_keys = ON;");
            ExecuteNonQuery(connection, null, "PRAGMA synchronous = FULL;");
            // A negative cache_size is in KiB: -65536 asks for 65536 KiB, i.e. 64 MiB of page
            // cache per connection.
            ExecuteNonQuery(connection, null, "PRAGMA cache_size = -65536;");
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sets up the database once per repository instance: switches to WAL, then creates or migrates
    /// the schema atomically.
    /// </summary>
    private void Initialize()
    {
        using var connection = OpenConnection();
        // WAL mode is a persistent database property, so one sequential
        // transaction is sufficient.
        ExecuteNonQuery(connection, null, "PRAGMA journal_mode = WAL;");

        // SQLite transactional DDL lets migrations commit atomically. Opening
        // the write transaction before reading user_version keeps two instances
        // from observing version 1 and both attempting v1 -> v2.
        ExecuteNonQuery(connection, null, "BEGIN IMMEDIATE;");
        // Set only when the migration ran, so space is reclaimed after the commit and outside the
        // transaction.
        bool migratedFromV1 = false;
        try
        {
            // user_version is 0 on a newly created database file, so 0 triggers the full schema.
            long version = Convert.ToInt64(ExecuteScalar(connection, null, "PRAGMA user_version;"));
            if (version == 0)
            {
                foreach (var statement in SchemaStatements)
                {
                    ExecuteNonQuery(connection, null, statement);
                }
            }
            else if (version == 1)
            {
                foreach (var statement in MigrateV1ToV2Statements)
                {
                    ExecuteNonQuery(connection, null, statement);
                }
                migratedFromV1 = true;
            }
            else if (version != SchemaVersion)
            {
                throw new InvalidOperationException(
                    $"Unsupported snapshot database schema version {version}; expected {SchemaVersion}.");
            }

            // Stamps the new version in the same transaction as the DDL, so an interruption leaves
            // either the old schema with the old version or the new schema with the new one.
            if (version != SchemaVersion)
            {
                ExecuteNonQuery(connection, null, $"PRAGMA user_version = {SchemaVersion};");
            }

            ExecuteNonQuery(connection, null, "COMMIT;");
        }
        catch
        {
            // Undoes any partial DDL before rethrowing, so the constructor fails with the original
            // exception and the file keeps its previous schema.
            ExecuteNonQuery(connection, null, "ROLLBACK;");
            throw;
        }

        // The rebuilt tables leave free pages behind from the dropped ones, and VACUUM can only
        // run once the transaction has committed.
        if (migratedFromV1) TryReclaimSpace();
    }

    /// <summary>VACUUM is useful after schema changes and deletions but is not required;
    /// failures are ignored.</summary>
    private void TryReclaimSpace()
    {
        // Each step uses its own connection and its own try block, so a failed VACUUM still lets
        // the checkpoint run.
        try
        {
            using var connection = OpenConnection();
            ExecuteNonQuery(connection, null, "VACUUM;");
        }
        catch (Exception)
        {
            // An optional space-reclamation pass must not fail the caller.
        }

        try
        {
            using var connection = OpenConnection();
            // TRUNCATE copies the write-ahead log into the main database file and resets the log
            // file to zero bytes.
            ExecuteNonQuery(connection, null, "PRAGMA wal_checkpoint(TRUNCATE);");
        }
        catch (Exception)
        {
            // Checkpointing can race transient file access. The data writes
            // above are already durable.
        }
    }

    /// <summary>
    /// Returns one past the highest seq stored for the session, or 0 when it has none; the table
    /// name is interpolated, and the two callers pass the fixed baseline table names.
    /// </summary>
    private static long NextBaselineSeq(SqliteConnection connection, SqliteTransaction transaction, string table, long sessionId)
    {
        object? max = ExecuteScalar(connection, transaction,
            $"SELECT MAX(seq) FROM {table} WHERE session_id = @session_id;", ("@session_id", sessionId));
        // MAX over no rows yields SQL NULL, which arrives as DBNull.
        return max is null or DBNull ? 0 : Convert.ToInt64(max) + 1;
    }

    /// <summary>
    /// Runs one statement with optional bound parameters and returns the affected row count; null
    /// values are bound as SQL NULL.
    /// </summary>
    private static int ExecuteNonQuery(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string name, object? value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command.ExecuteNonQuery();
    }

    private static object? ExecuteScalar(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string name, object? value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Builds the AND-joined WHERE text for a session and filter, adding each parameter it
    /// references to the given command.
    /// </summary>
    private static string BuildChangeWhere(SqliteCommand command, long sessionId, ChangeFilter filter)
    {
        var clauses = new List<string> { "session_id = @session_id" };
        command.Parameters.AddWithValue("@session_id", sessionId);
        switch (filter.Group)
        {
            case ChangeGroup.Files:
                clauses.Add($"item_kind IN ({FileItemKinds})");
                break;
            case ChangeGroup.Registry:
                clauses.Add($"item_kind IN ({RegistryItemKinds})");
                break;
            case ChangeGroup.All:
                break;
            default:
                // Any group value outside the three handled ones is rejected instead of returning
                // unfiltered rows.
                throw new ArgumentOutOfRangeException(nameof(filter), filter.Group, "Unknown change group.");
        }
        if (filter.Kind is { } kind)
        {
            clauses.Add("change_kind = @change_kind");
            command.Parameters.AddWithValue("@change_kind", (long)kind);
        }
        if (!string.IsNullOrEmpty(filter.Search))
        {
            // Matches either lowercased column; a NULL value_name_search leaves only the path side
            // to decide. Example: a search of My_App% becomes %my\_app\%% so the underscore and
            // percent match literally and the outer percents give a substring match.
            clauses.Add("(path_search LIKE @search ESCAPE '\\' OR value_name_search LIKE @search ESCAPE '\\')");
            // The stored search keys are already folded; escape LIKE wildcards.
            command.Parameters.AddWithValue("@search", "%" + EscapeLike(filter.Search.ToLowerInvariant()) + "%");
        }
        return string.Join(" AND ", clauses);
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for % and _ are not doubled again; e.g.
    /// a\b_c becomes a\\b\_c.
    /// </summary>
    private static string EscapeLike(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// This invariant lowercasing and the one in BuildChangeWhere must stay the same, or searches
    /// would miss rows; null stays null.
    /// </summary>
    private static string? SearchKey(string? text) => text?.ToLowerInvariant();

    /// <summary>
    /// Appends values in exactly the ChangeColumns order: seven shared columns, then the old and
    /// new file, then the old and new registry entry.
    /// </summary>
    private static void AddChangeValues(List<object?> values, long sessionId, Change change)
    {
        values.Add(sessionId);
        values.Add((long)change.Item);
        values.Add((long)change.Kind);
        values.Add(change.Path);
        values.Add(SearchKey(change.Path));
        values.Add(change.ValueName);
        values.Add(SearchKey(change.ValueName));
        AddFileValues(values, change.OldFile);
        AddFileValues(values, change.NewFile);
        AddRegistryValues(values, change.OldRegistry);
        AddRegistryValues(values, change.NewRegistry);
    }

    private static void AddFileValues(List<object?> values, FileEntry? file)
    {
        if (file is null)
        {
            // A missing entry still fills its six slots with nulls so later values keep their
            // positions.
            for (int i = 0; i < 6; i++) values.Add(null);
            return;
        }
        values.Add(file.Path);
        values.Add(file.IsDirectory ? 1L : 0L);
        values.Add(file.Size);
        values.Add(file.LastWriteUtcTicks);
        values.Add(file.CreationUtcTicks);
        values.Add((long)file.Attributes);
    }

    private static void AddRegistryValues(List<object?> values, RegistryEntry? entry)
    {
        if (entry is null)
        {
            // A missing entry still fills its five slots with nulls so later values keep their
            // positions.
            for (int i = 0; i < 5; i++) values.Add(null);
            return;
        }
        values.Add(entry.KeyPath);
        values.Add(entry.ValueName);
        values.Add((long)entry.ValueKind);
        values.Add(entry.Data is not null ? 1L : 0L);
        values.Add(entry.Data);
    }

    /// <summary>
    /// Returns null when the present flag is 0 or NULL, and an empty array when the flag is set but
    /// the blob is NULL, so absent data and empty data stay distinct.
    /// </summary>
    private static byte[]? ReadData(SqliteDataReader reader, int presentOrdinal, int dataOrdinal)
    {
        if (reader.IsDBNull(presentOrdinal) || reader.GetInt64(presentOrdinal) == 0)
        {
            return null;
        }
        return reader.IsDBNull(dataOrdinal) ? [] : reader.GetFieldValue<byte[]>(dataOrdinal);
    }

    /// <summary>
    /// Reads six consecutive columns from start; a NULL path means no file entry was stored for
    /// that side.
    /// </summary>
    private static FileEntry? ReadFile(SqliteDataReader reader, int start)
    {
        if (reader.IsDBNull(start)) return null;
        return new FileEntry(
            reader.GetString(start),
            reader.GetInt64(start + 1) != 0,
            reader.GetInt64(start + 2),
            reader.GetInt64(start + 3),
            reader.GetInt64(start + 4),
            (int)reader.GetInt64(start + 5));
    }

    /// <summary>
    /// Reads five consecutive columns from start; a NULL key path means no registry entry was
    /// stored for that side.
    /// </summary>
    private static RegistryEntry? ReadRegistry(SqliteDataReader reader, int start)
    {
        if (reader.IsDBNull(start)) return null;
        return new RegistryEntry(
            reader.GetString(start),
            reader.IsDBNull(start + 1) ? null : reader.GetString(start + 1),
            reader.GetInt32(start + 2),
            ReadData(reader, start + 3, start + 4));
    }

    /// <summary>
    /// Ordinals follow SelectChangeColumns: item_kind 0, change_kind 1, path 2, value_name 3, old
    /// file 4 to 9, new file 10 to 15, old registry 16 to 20, new registry 21 to 25.
    /// </summary>
    private static Change ReadChange(SqliteDataReader reader) => new()
    {
        Item = (ItemKind)reader.GetInt32(0),
        Kind = (ChangeKind)reader.GetInt32(1),
        Path = reader.GetString(2),
        ValueName = reader.IsDBNull(3) ? null : reader.GetString(3),
        OldFile = ReadFile(reader, 4),
        NewFile = ReadFile(reader, 10),
        OldRegistry = ReadRegistry(reader, 16),
        NewRegistry = ReadRegistry(reader, 21)
    };

    /// <summary>
    /// Ordinals follow SessionSelect; stored ticks become UTC DateTime values again, and a JSON
    /// null for drives becomes an empty list.
    /// </summary>
    private static SnapshotSession ReadSession(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        Name = reader.GetString(1),
        StartedUtc = new DateTime(reader.GetInt64(2), DateTimeKind.Utc),
        StoppedUtc = reader.IsDBNull(3) ? null : new DateTime(reader.GetInt64(3), DateTimeKind.Utc),
        Status = (SessionStatus)reader.GetInt32(4),
        Drives = JsonSerializer.Deserialize<List<string>>(reader.GetString(5)) ?? [],
        FileChangeCount = reader.GetInt32(6),
        RegistryChangeCount = reader.GetInt32(7)
    };
}
