/*
 * Checks, backs up and restores the encrypted database file. Each operation reads the key afresh
 * through a new RetailDatabase and opens unpooled connections, so no handle stays on the file
 * afterwards. Backups are named by local time, and List recovers that time from the name to order
 * them. RestoreLatest uses that order with Check to pick the newest backup that opens and passes
 * the integrity check.
 */
using Jaldevio.Retail.Core;
using Microsoft.Data.Sqlite;

namespace Jaldevio.Retail.Data;

public sealed record IntegrityResult(bool Ok, string Message);

public sealed record BackupInfo(string Path, DateTimeOffset At);

public sealed record RestoreOutcome(bool Restored, string Message, string? DamagedKeptAs = null);

public sealed class DatabaseMaintenance(RetailDatabaseOptions options, ISecretProtector protector)
{
    private string Db => options.DatabasePath;

    private byte[] Key => new RetailDatabase(options, protector).ReadKey();

    public bool DatabaseFileExists => File.Exists(Db);

    // A key that cannot be read throws: no backup would open without it either.
    public IntegrityResult CheckIntegrity() => Check(Db, Key);

    internal static IntegrityResult Check(string path, byte[] key)
    {
        try
        {
            using var c = Sql.Open(path, key, pooling: false);
            var result = (string)new Tx(c).Scalar("PRAGMA integrity_check")!;
            // SQLite returns the text ok when the file is sound, and otherwise a list of the
            // problems it found.
            return new(result == "ok", result);
        }
        catch (Exception ex) when (ex is SqliteException or DatabaseKeyUnreadableException)
        {
            return new(false, ex.Message);
        }
    }

    public bool NeedsMigration()
    {
        if (!DatabaseFileExists)
            return false;
        using var c = Sql.Open(Db, Key, pooling: false);
        return Sql.UserVersion(c) < RetailDatabase.Version;
    }

    public string Backup(string folder, string? tag = null)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"till-{DateTime.Now:yyyyMMdd-HHmmss}{(tag is null ? "" : "-" + tag)}.db");
        var key = Key;
        using var source = Sql.Open(Db, key, pooling: false);
        using var copy = Sql.Open(path, key, pooling: false);
        // The copy is opened with the same key, so the backup stays encrypted and restores with
        // the current key.
        source.BackupDatabase(copy);
        return path;
    }

    public IEnumerable<BackupInfo> ListBackups(string folder) => List(folder);

    /// <summary>
    /// Skips the till- prefix and takes the 15 timestamp characters. PadRight keeps short names
    /// from throwing, and names that do not parse are dropped.
    /// </summary>
    internal static IEnumerable<BackupInfo> List(string folder) => (Directory.Exists(folder) ? Directory.GetFiles(folder, "till-*.db") : [])
        .Select(p => DateTime.TryParseExact(Path.GetFileName(p).PadRight(20)[5..20], "yyyyMMdd-HHmmss", null, 0, out var at) ? new BackupInfo(p, at) : null)
        .OfType<BackupInfo>().OrderByDescending(b => b.At);

    public RestoreOutcome RestoreLatest(IEnumerable<string> folders)
    {
        var key = Key;
        var best = folders.SelectMany(List).OrderByDescending(b => b.At).FirstOrDefault(b => Check(b.Path, key).Ok);
        if (best is null)
            return new(false, "No backup could be opened and checked, so nothing was restored.");
        // Pools are cleared so no open connection holds the file. Then the database and its -wal,
        // -shm and -journal side files are moved aside before the copy.
        SqliteConnection.ClearAllPools();
        var kept = $"{Db}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}";
        var had = File.Exists(Db);
        foreach (var end in new[] { "", "-wal", "-shm", "-journal" })
            if (File.Exists(Db + end))
                File.Move(Db + end, kept + end);
        File.Copy(best.Path, Db);
        return new(true, $"The backup from {best.At:dd MMM yyyy HH:mm} was restored.", had ? kept : null);
    }
}
