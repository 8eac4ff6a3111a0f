using System.Diagnostics;
using Jaldevio.Retail.Core;
using Microsoft.Extensions.Hosting;

namespace Jaldevio.Retail.Sync;

public enum SyncState { NotPaired, Synced, Offline, Refused, Failed }

public sealed record SyncOutcome(SyncState State, string Message);

public interface ITillSyncService
{
    SyncOutcome Latest { get; }
    event Action<SyncOutcome>? Changed;
    Task<SyncOutcome> SyncAsync(CancellationToken ct = default);
}

public sealed class TillSyncService(IBooksApi api, IDeviceTokenProvider tokens, ICatalogueStore catalogue,
    ICashierStore people, ISyncStateStore state, IOutboxSender outbox, TimeProvider clock) : ITillSyncService
{
    internal const string OfflineText = "Jaldevio Books cannot be reached. Keep selling; sales are sent when the network is back.";
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncOutcome Latest { get; private set; } = new(SyncState.Failed, "Not synced with Jaldevio Books yet.");
    public event Action<SyncOutcome>? Changed;

    public async Task<SyncOutcome> SyncAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        SyncOutcome outcome;
        try
        {
            outcome = await RunAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            outcome = ex switch
            {
                BooksRefusedException => new(SyncState.Refused, "Jaldevio Books refused this till. Ask the office to pair it again."),
                HttpRequestException or OperationCanceledException => new(SyncState.Offline, OfflineText), // a timeout
                _ => new(SyncState.Failed, "Sync did not finish: " + ex.Message),
            };
        }
        finally
        {
            _gate.Release();
        }
        Latest = outcome;
        Changed?.Invoke(outcome);
        return outcome;
    }

    private async Task<SyncOutcome> RunAsync(CancellationToken ct)
    {
        if (await tokens.GetTokenAsync() is not { } token)
            return new(SyncState.NotPaired, "This till is not paired with Jaldevio Books yet.");
        await outbox.SendAsync(ct);
        var reply = await api.CatalogueAsync(token, (await state.GetAsync()).CatalogueVersion, ct);
        await catalogue.UpsertAsync(reply.Products);
        // PIN hashes stay on the till; the store keeps each person's local one.
        await people.UpsertAsync(reply.Staff.Select(p => p with { PinHash = null }));
        await state.SaveAsync(new(reply.Version, clock.GetUtcNow()));
        return new(SyncState.Synced, $"Synced with Jaldevio Books at {clock.GetLocalNow():HH:mm}.");
    }
}

public interface IOutboxSender
{
    Task<int> SendAsync(CancellationToken ct = default);
}

public sealed class OutboxSender(IOutboxStore store, IBooksApi api, IDeviceTokenProvider tokens) : IOutboxSender
{
    // In order; stops at the first failure, which is tried again next time.
    public async Task<int> SendAsync(CancellationToken ct = default)
    {
        if (await tokens.GetTokenAsync() is not { } token)
            return 0;
        var sent = 0;
        try
        {
            for (IReadOnlyList<OutboxItem> batch; (batch = await store.PendingAsync(50)).Count > 0;)
                foreach (var item in batch)
                {
                    await api.SendOutboxAsync(token, item, ct);
                    await store.MarkSentAsync(item.Id);
                    sent++;
                }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }
        return sent;
    }
}

public sealed class SyncLoop(ITillSyncService sync, TimeSpan interval, IOutboxSender? outbox = null)
{
    public async Task RunAsync(CancellationToken ct)
    {
        var step = outbox is null ? interval : TimeSpan.FromSeconds(30);
        var fullEvery = Math.Max(1, (long)(interval / step));
        for (var tick = 0L; !ct.IsCancellationRequested; tick++)
        {
            try
            {
                if (outbox is null || tick % fullEvery == 0)
                    await sync.SyncAsync(ct);
                else
                    await outbox.SendAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Trace.TraceError("Sync loop: {0}", ex);
            }
            await Task.Delay(step, ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }
}

public sealed class SyncHostedService(SyncLoop loop) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => loop.RunAsync(stoppingToken);
}

public enum BooksLink { Unknown, Linked, NotPaired, Unreachable, Refused }

public static class BooksLinkRules
{
    public static BooksLink From(SyncState state) => state switch
    {
        SyncState.Synced => BooksLink.Linked,
        SyncState.NotPaired => BooksLink.NotPaired,
        SyncState.Offline => BooksLink.Unreachable,
        SyncState.Refused => BooksLink.Refused,
        _ => BooksLink.Unknown,
    };

    public static string Text(BooksLink link) => link switch
    {
        BooksLink.Linked => "Books: connected",
        BooksLink.NotPaired => "Books: not paired",
        BooksLink.Unreachable => "Books: offline",
        BooksLink.Refused => "Books: refused",
        _ => "Books: not checked",
    };

    public static string Tip(BooksLink link) => link switch
    {
        BooksLink.Linked => "The last sync went through.",
        BooksLink.NotPaired => "Pair this till with the office's code.",
        BooksLink.Unreachable => "Keep selling; sales are sent when the network is back.",
        BooksLink.Refused => "Ask the office to pair this till again.",
        _ => "No sync has finished yet.",
    };
}
