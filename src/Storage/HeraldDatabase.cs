using System;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Herald.Storage;

/// <summary>
/// Database conventions shared by Herald's SQL repositories.
/// </summary>
internal static class Db
{
    /// <summary>
    /// Four-digit year, then month, then day, as text, sorts in the same order as the days it
    /// names, which lets the stores compare dates with &lt; and &gt;= directly in SQL.
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd";

    public static string Id(Guid value)
    {
        // The "N" format writes 32 hex digits with no hyphens, for example
        // 006114bd2c46407b8b3157199a10fb1c; the parser below accepts only that exact form.
        return value.ToString("N", CultureInfo.InvariantCulture);
    }

    public static Guid Id(string value)
    {
        return Guid.ParseExact(value, "N");
    }

    public static string Time(DateTime value)
    {
        // The value is converted to UTC before it is written in the round-trip "O" format. A
        // DateTime of Unspecified kind is treated as local time by this conversion. Every stored
        // time therefore has the same fixed layout ending in Z, so comparing two stored times as
        // text gives the same order as comparing the times themselves.
        return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }

    public static DateTime Time(string value)
    {
        // RoundtripKind honours the trailing Z written above, and the final conversion guarantees
        // the caller always gets a UTC value back.
        return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
    }

    public static string Date(DateOnly value)
    {
        return value.ToString(DateFormat, CultureInfo.InvariantCulture);
    }

    public static DateOnly Date(string value)
    {
        // Throws on any text that is not exactly in DateFormat.
        return DateOnly.ParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None);
    }

    /// <summary>
    /// Passing null for the transaction gives a plain read command; inside Write, the caller passes
    /// the open transaction so the command joins it. The caller owns the returned command and
    /// disposes it.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }
}

/// <summary>
/// Owns Herald's SQLite database.
/// </summary>
public class HeraldDatabase
{
    private readonly string _connectionString;
    private readonly ILogger<HeraldDatabase> _logger;
    /// <summary>
    /// One lock guards both first-time migration and every Write. Because the database is
    /// registered once, this serialises all Herald writes in the process.
    /// </summary>
    private readonly System.Threading.Lock _writeLock = new();
    /// <summary>
    /// Read and set only while the lock is held. It becomes true only after every migration has
    /// succeeded. If a migration throws, it stays false, and the next call resumes from the version
    /// recorded in the file.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Initializes a new instance of the <see cref="HeraldDatabase"/> class.
    /// </summary>
    /// <param name="databasePath">Path to the SQLite database file.</param>
    /// <param name="logger">Logger used for migration reporting.</param>
    public HeraldDatabase(string databasePath, ILogger<HeraldDatabase> logger)
    {
        DatabasePath = databasePath;
        _logger = logger;
        // DefaultTimeout sets a 30-second default command timeout. ReadWriteCreate lets the first
        // open create the file once its folder exists.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 30
        }.ToString();
    }

    /// <summary>
    /// Gets the path of the SQLite database file.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Gets the newest schema version known to this plugin build.
    /// </summary>
    public static int SchemaVersion => _migrations.Length;

    /// <summary>
    /// Runs a read operation on a fresh connection.
    /// </summary>
    /// <typeparam name="T">Return type.</typeparam>
    /// <param name="operation">The operation.</param>
    /// <returns>The operation result.</returns>
    public T Read<T>(Func<SqliteConnection, T> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Open runs EnsureCreated first, so even the very first read on a new install builds the
        // schema before any query runs.
        using var connection = Open();
        return operation(connection);
    }

    /// <summary>
    /// Runs a write operation in a transaction. Writes are serialized across the process.
    /// </summary>
    /// <typeparam name="T">Return type.</typeparam>
    /// <param name="operation">The operation.</param>
    /// <returns>The operation result.</returns>
    public T Write<T>(Func<SqliteConnection, SqliteTransaction, T> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        using var connection = Open();
        // The lock is entered after Open returns. By then Open has finished EnsureCreated, which
        // takes this same lock on its own. The lock is then held until the transaction is
        // disposed.
        using var scope = _writeLock.EnterScope();
        using var transaction = connection.BeginTransaction();
        var result = operation(connection, transaction);
        // If the operation throws, this commit is skipped, and disposing the uncommitted
        // transaction rolls back everything the operation did.
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// Creates the database file and applies any pending migrations. Safe to call repeatedly.
    /// </summary>
    public void EnsureCreated()
    {
        // Holding the lock here stops two threads from running migrations on the same file at the
        // same time.
        using var scope = _writeLock.EnterScope();
        if (_initialized)
        {
            return;
        }

        var directory = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // WAL mode is stored in the file itself. It lets readers on other connections continue
        // while a write transaction is open.
        Execute(connection, null, "PRAGMA journal_mode = WAL;");

        // user_version counts the migrations already applied; a freshly created file reports 0.
        var applied = Convert.ToInt32(Scalar(connection, "PRAGMA user_version;"), CultureInfo.InvariantCulture);
        // A file migrated by a build that knows more versions is refused rather than used with a
        // schema this build cannot describe.
        if (applied > _migrations.Length)
        {
            throw new InvalidOperationException(
                $"The Herald database is at schema version {applied}, but this plugin build only knows version {_migrations.Length}.");
        }

        // Example: a file at version 1 with three migrations runs array entries 1 and 2 as
        // versions 2 and 3. Each runs in its own transaction together with its version bump, so a
        // failure leaves the file at the last version that fully completed.
        for (var version = applied + 1; version <= _migrations.Length; version++)
        {
            using var transaction = connection.BeginTransaction();
            Execute(connection, transaction, _migrations[version - 1]);
            Execute(connection, transaction, "PRAGMA user_version = " + version.ToString(CultureInfo.InvariantCulture) + ";");
            transaction.Commit();
            _logger.LogInformation("Herald database migrated to schema version {Version}", version);
        }

        _initialized = true;
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    private SqliteConnection Open()
    {
        EnsureCreated();

        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    // Each entry advances the schema by one version, strictly in order.
    private static readonly string[] _migrations =
    [
        """
        CREATE TABLE notices (
            id TEXT NOT NULL PRIMARY KEY,
            title TEXT NOT NULL,
            body TEXT NOT NULL,
            require_accept INTEGER NOT NULL,
            enabled INTEGER NOT NULL,
            target_all INTEGER NOT NULL,
            target_users TEXT NOT NULL,
            revision INTEGER NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE TABLE notice_acks (
            notice_id TEXT NOT NULL,
            revision INTEGER NOT NULL,
            user_id TEXT NOT NULL,
            action INTEGER NOT NULL,
            timestamp TEXT NOT NULL,
            PRIMARY KEY (notice_id, revision, user_id)
        );
        CREATE INDEX ix_notice_acks_user ON notice_acks (user_id);
        """,
        """
        CREATE TABLE watch_daily (
            user_id TEXT NOT NULL,
            date TEXT NOT NULL,
            watched_seconds REAL NOT NULL,
            play_count INTEGER NOT NULL,
            last_activity TEXT NOT NULL,
            PRIMARY KEY (user_id, date)
        );
        CREATE INDEX ix_watch_daily_date ON watch_daily (date);
        """,
        "ALTER TABLE notices ADD COLUMN accept_delay INTEGER NOT NULL DEFAULT 0;"
    ];
}
