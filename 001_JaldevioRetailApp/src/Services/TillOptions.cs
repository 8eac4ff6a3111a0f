/*
 * Till settings: sync interval, books address and an optional second backup folder.
 */
namespace Jaldevio.Retail.App.Services;

public sealed class TillOptions
{
    public int SyncMinutes { get; set; } = 5;
    public string BooksUrl { get; set; } = "";
    public string? BackupFolder { get; set; }
}
