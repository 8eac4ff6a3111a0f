using Jaldevio.Retail.Data;

namespace Jaldevio.Retail.App.Services;

public sealed class RecoveryService(RetailDatabase database, BackupService backups)
{
    // Shown once to the owner; the sealed database key goes beside the database and the backups.
    public string CreateKey()
    {
        var key = RecoveryKey.Create();
        RecoveryKey.Write(AppPaths.RecoveryFile, database.ReadKey(), key);
        backups.CopyRecoveryFile();
        return key;
    }
}
