/*
 * Builds the warnings shown in Settings by checking, in turn, the recovery file, the newest backup
 * across both backup folders, the last catalogue sync, the outbox backlog and the chosen printer.
 * Problems concern recovering data; the rest are advice.
 */
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Data;

namespace Jaldevio.Retail.App.Services;

public enum NoticeLevel { Advice, Problem }

public sealed record HealthNotice(NoticeLevel Level, string Text);

public sealed class TillHealthService(IOutboxStore outbox, ISyncStateStore state, ISettingsStore settings,
    DatabaseMaintenance maintenance, BackupService backups, TimeProvider clock)
{
    public async Task<IReadOnlyList<HealthNotice>> CheckAsync()
    {
        var now = clock.GetUtcNow();
        var list = new List<HealthNotice>();
        void Add(NoticeLevel level, string text) => list.Add(new(level, text));
        if (!File.Exists(AppPaths.RecoveryFile))
            Add(NoticeLevel.Problem, "No recovery key: make one in Settings.");
        // With no backups at all, DefaultIfEmpty yields the default, earliest possible time, so
        // the two-day test below fires.
        var backedUp = backups.Folders.SelectMany(maintenance.ListBackups).Select(b => b.At).DefaultIfEmpty().Max();
        if (now - backedUp > TimeSpan.FromDays(2))
            Add(NoticeLevel.Problem, "No backup in two days.");
        // A missing sync time counts as too old.
        if ((await state.GetAsync()).CatalogueSyncedAt is not { } synced || now - synced > TimeSpan.FromDays(1))
            Add(NoticeLevel.Advice, "No sync with Jaldevio Books for a day.");
        if (await outbox.CountPendingAsync() is var waiting and > 0)
            Add(NoticeLevel.Advice, $"{waiting} sales and records wait to send to Jaldevio Books.");
        if (string.IsNullOrWhiteSpace((await settings.GetAsync()).Printer.Printer))
            Add(NoticeLevel.Advice, "No receipt printer: choose one in Settings.");
        return list;
    }
}
