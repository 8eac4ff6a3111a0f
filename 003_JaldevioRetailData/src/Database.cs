/*
 * Sets up and opens the till's encrypted SQLite database. AddRetailData registers the database,
 * maintenance and every store as singletons. Initialize runs before first use: on a fresh install
 * it creates a protected random key file, then opens the database and lays down the schema when
 * the file has no version yet. Open reads the key once through the protector and caches it.
 * Sql.Open turns the key into the connection password and proves it works, and Tx runs
 * parameterised commands on a connection with an optional transaction.
 */
using System.Security.Cryptography;
using Jaldevio.Retail.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldevio.Retail.Data;

public sealed record RetailDatabaseOptions(string DatabasePath, string KeyFile);

public sealed class DatabaseKeyUnreadableException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class SchemaTooNewException() : Exception("The till's data was saved by a newer version of Jaldevio Retail than this one.");

public static class RetailDataServices
{
    public static IServiceCollection AddRetailData(this IServiceCollection services, RetailDatabaseOptions options) => services
        .AddSingleton(options).AddSingleton<RetailDatabase>().AddSingleton<DatabaseMaintenance>()
        .AddSingleton<ICatalogueStore, CatalogueStore>().AddSingleton<ICashierStore, CashierStore>()
        .AddSingleton<ISaleStore, SaleStore>().AddSingleton<IShiftStore, ShiftStore>()
        .AddSingleton<ISyncStateStore, SyncStateStore>().AddSingleton<IDeviceStore, DeviceStore>()
        .AddSingleton<IAuditLog, AuditLog>().AddSingleton<IOutboxStore, OutboxStore>()
        .AddSingleton<ISettingsStore, SettingsStore>();
}

public sealed class RetailDatabase(RetailDatabaseOptions options, ISecretProtector protector)
{
    /// <summary>
    /// This must match the user_version that Schema sets. A higher stored version is refused, and a
    /// lower one is what DatabaseMaintenance.NeedsMigration reports.
    /// </summary>
    public const long Version = 1;

    private const string Schema = """
        CREATE TABLE device(id INTEGER PRIMARY KEY, device_id TEXT, till_name TEXT, outlet_name TEXT, token BLOB);
        CREATE TABLE sync_state(id INTEGER PRIMARY KEY, version INTEGER, synced_at TEXT);
        CREATE TABLE products(id TEXT PRIMARY KEY, name TEXT, barcode TEXT, price INTEGER, vat REAL, active INTEGER, weighed INTEGER, stock REAL);
        CREATE TABLE cashiers(id TEXT PRIMARY KEY, name TEXT, role TEXT, pin TEXT);
        CREATE TABLE shifts(id TEXT PRIMARY KEY, opened_at TEXT, opened_by TEXT, opened_name TEXT, float INTEGER, closed_at TEXT, closed_name TEXT, counted INTEGER);
        CREATE TABLE cash_moves(id INTEGER PRIMARY KEY, shift_id TEXT, amount INTEGER, note TEXT, by_id TEXT, at TEXT);
        CREATE TABLE sales(id TEXT PRIMARY KEY, receipt_no TEXT UNIQUE, shift_id TEXT, at TEXT, cashier_id TEXT, cashier_name TEXT,
            lines TEXT, payments TEXT, totals TEXT, tip INTEGER, tip_method INTEGER, change INTEGER, catalogue_version INTEGER,
            voided INTEGER, void_reason TEXT, printed INTEGER);
        CREATE TABLE returns(id TEXT PRIMARY KEY, sale_id TEXT, shift_id TEXT, body TEXT);
        CREATE TABLE audit(id INTEGER PRIMARY KEY, action TEXT, user_id TEXT, detail TEXT, at TEXT);
        CREATE TABLE outbox(id INTEGER PRIMARY KEY AUTOINCREMENT, item_id TEXT, kind TEXT, body TEXT, sent_at TEXT);
        CREATE TABLE settings(key TEXT PRIMARY KEY, value TEXT);
        PRAGMA user_version = 1;
        """;

    private byte[]? _key;

    public byte[] ReadKey()
    {
        try
        {
            return protector.Unprotect(File.ReadAllBytes(options.KeyFile));
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            // A missing file and a key the protector cannot unseal both end up as this one
            // exception type.
            throw new DatabaseKeyUnreadableException("The key to the till's data is missing or cannot be read here.", ex);
        }
    }

    public void Initialize()
    {
        // A new key is made only when neither file exists. If the database is there but the key is
        // gone, the open below throws DatabaseKeyUnreadableException rather than pairing the data
        // with a fresh key.
        if (!File.Exists(options.KeyFile) && !File.Exists(options.DatabasePath))
        {
            foreach (var file in new[] { options.KeyFile, options.DatabasePath })
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            // The key is 32 random bytes, sealed by the protector before they are written.
            File.WriteAllBytes(options.KeyFile, protector.Protect(RandomNumberGenerator.GetBytes(32)));
        }
        using var c = Open();
        var version = Sql.UserVersion(c);
        if (version > Version)
            throw new SchemaTooNewException();
        // Version 0 means an empty file. The whole schema runs in one transaction that is
        // committed only after every statement succeeds.
        if (version == 0)
        {
            using var t = c.BeginTransaction();
            new Tx(c, t).Exec(Schema);
            t.Commit();
        }
    }

    /// <summary>
    /// The key is read on first use and kept for later connections.
    /// </summary>
    public SqliteConnection Open() => Sql.Open(options.DatabasePath, _key ??= ReadKey());
}

// Encrypted connections: the key, as hex, is the SQLite3MC password.
internal static class Sql
{
    static Sql() => SQLitePCL.Batteries_V2.Init();

    public static SqliteConnection Open(string path, byte[] key, bool pooling = true)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Password = Convert.ToHexString(key), Pooling = pooling,
        }.ToString());
        try
        {
            c.Open();
            // With a wrong key the open itself can succeed. The first read of the file then fails
            // with SQLite error 26 (SQLITE_NOTADB), which is turned into
            // DatabaseKeyUnreadableException.
            UserVersion(c);
            return c;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 26)
        {
            c.Dispose();
            throw new DatabaseKeyUnreadableException("The till's data file does not open with its key.", ex);
        }
    }

    /// <summary>
    /// A database NULL comes back as default(T): null for references, 0 for numbers.
    /// </summary>
    public static T N<T>(this SqliteDataReader r, int i) => r.IsDBNull(i) ? default! : r.GetFieldValue<T>(i);

    public static long UserVersion(SqliteConnection c) => (long)new Tx(c).Scalar("PRAGMA user_version")!;
}

// Parameters are named $0, $1, ...
internal sealed class Tx(SqliteConnection c, SqliteTransaction? t = null)
{
    private SqliteCommand Cmd(string sql, object?[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = t;
        for (var i = 0; i < args.Length; i++)
            cmd.Parameters.AddWithValue("$" + i, args[i] switch { null => DBNull.Value, DateTimeOffset d => d.ToUniversalTime(), var v => v });
        return cmd;
    }

    public int Exec(string sql, params object?[] args) => Cmd(sql, args).ExecuteNonQuery();

    public object? Scalar(string sql, params object?[] args) => Cmd(sql, args).ExecuteScalar();

    public IReadOnlyList<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params object?[] args)
    {
        // Reads all the rows into a list before the reader is disposed.
        using var r = Cmd(sql, args).ExecuteReader();
        var list = new List<T>();
        while (r.Read())
            list.Add(map(r));
        return list;
    }
}
