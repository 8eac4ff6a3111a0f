/*
 * Backs up the database into two folders and keeps each folder to its newest fourteen files.
 * BackupNow makes the backup in the local backups folder and copies it into a second folder. It
 * then copies the recovery file beside both and prunes. A hosted service runs it a minute after
 * start and daily after that, logging failures and carrying on.
 */
using Jaldevio.Retail.Data;
using Serilog;

namespace Jaldevio.Retail.App.Services;

public sealed class BackupService(DatabaseMaintenance maintenance, TillOptions options)
{
    /// <summary>
    /// A blank BackupFolder option falls back to a folder under the user's Documents.
    /// </summary>
    public string SecondFolder { get; } = string.IsNullOrWhiteSpace(options.BackupFolder)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Jaldevio Retail Backups")
        : options.BackupFolder;

    internal string[] Folders => [AppPaths.Backups, SecondFolder];

    public string BackupNow()
    {
        var path = maintenance.Backup(AppPaths.Backups);
        Directory.CreateDirectory(SecondFolder);
        File.Copy(path, Path.Combine(SecondFolder, Path.GetFileName(path)), true);
        CopyRecoveryFile();
        // Pruning comes after the copies, so the new backup is one of the fourteen kept.
        foreach (var folder in Folders)
            foreach (var old in maintenance.ListBackups(folder).OrderByDescending(b => b.At).Skip(14))
                File.Delete(old.Path);
        return path;
    }

    internal void CopyRecoveryFile()
    {
        if (!File.Exists(AppPaths.RecoveryFile))
            return;
        foreach (var folder in Folders)
        {
            Directory.CreateDirectory(folder);
            File.Copy(AppPaths.RecoveryFile, Path.Combine(folder, Path.GetFileName(AppPaths.RecoveryFile)), true);
        }
    }
}

public sealed class BackupHostedService(BackupService backups) : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        for (var wait = TimeSpan.FromMinutes(1); ; wait = TimeSpan.FromDays(1))
        {
            await Task.Delay(wait, ct);
            try
            {
                Log.Information("Backed up to {Path}", backups.BackupNow());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "The backup failed");
            }
        }
    }
}
