/*
 * Names the files and folders the till keeps under one per-user local application data folder.
 * Nothing here creates them; callers create folders before writing.
 */
namespace Jaldevio.Retail.App.Services;

public static class AppPaths
{
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaldevio", "Retail");
    public static string Logs => In("logs");
    public static string Database => In("till.db");
    public static string KeyFile => In("till.key");
    public static string Backups => In("backups");
    public static string RecoveryFile => In("recovery.json");
    private static string In(string name) => Path.Combine(Folder, name);
}
