using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Sales;
using Jaldevio.Retail.Core.Staff;

namespace Jaldevio.Retail.Sync;

public sealed record PairReply(Guid DeviceId, string Token, string TillName, string OutletName);
public sealed record CatalogueReply(long Version, List<CatalogueEntry> Products, List<CashierRecord> Staff);
public sealed record VersionReply(string Latest, string Minimum, string? DownloadUrl);

public sealed class BooksRefusedException() : Exception("Jaldevio Books refused this till.");

public interface IBooksApi
{
    // Null when Jaldevio Books does not know the code.
    Task<PairReply?> PairAsync(string code, string name, CancellationToken ct = default);
    Task<CatalogueReply> CatalogueAsync(string token, long since, CancellationToken ct = default);
    Task SendOutboxAsync(string token, OutboxItem item, CancellationToken ct = default);
    // How many sales of the shift Jaldevio Books holds.
    Task<int> GetShiftSalesAsync(string token, string shiftId, CancellationToken ct = default);
    Task<VersionReply> VersionAsync(CancellationToken ct = default);
}

// Paths are relative to the client's BaseAddress (Till:BooksUrl, ending in a slash). A body means POST.
public sealed class BooksApi(HttpClient http) : IBooksApi
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<PairReply?> PairAsync(string code, string name, CancellationToken ct)
    {
        try
        {
            return await ReadAsync<PairReply>("pair", null, ct, new { code, name });
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public Task<CatalogueReply> CatalogueAsync(string token, long since, CancellationToken ct) =>
        ReadAsync<CatalogueReply>($"catalogue?since={since}", token, ct);

    public async Task SendOutboxAsync(string token, OutboxItem item, CancellationToken ct) =>
        (await CallAsync("outbox", token, ct, new { id = item.ItemId, kind = item.Kind, body = JsonElement.Parse(item.Body) })).Dispose();

    public async Task<int> GetShiftSalesAsync(string token, string shiftId, CancellationToken ct) =>
        (await ReadAsync<JsonElement>("shifts/" + Uri.EscapeDataString(shiftId), token, ct)).GetProperty("sales").GetInt32();

    public Task<VersionReply> VersionAsync(CancellationToken ct) => ReadAsync<VersionReply>("version", null, ct);

    private async Task<HttpResponseMessage> CallAsync(string path, string? token, CancellationToken ct, object? body = null)
    {
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path)
            { Content = body is null ? null : JsonContent.Create(body, options: Json) };
        if (token is not null)
            req.Headers.Authorization = new("Bearer", token);
        var res = await http.SendAsync(req, ct);
        return res.StatusCode == HttpStatusCode.Unauthorized ? throw new BooksRefusedException() : res.EnsureSuccessStatusCode();
    }

    private async Task<T> ReadAsync<T>(string path, string? token, CancellationToken ct, object? body = null)
    {
        using var res = await CallAsync(path, token, ct, body);
        return (await res.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }
}

public interface IDeviceTokenProvider
{
    Task<string?> GetTokenAsync();
}

// The token is kept unsealed: the database is already encrypted under a key sealed for this Windows user,
// and a second seal would not survive a recovery-key restore on another computer.
public sealed class DeviceTokenProvider(IDeviceStore devices) : IDeviceTokenProvider
{
    public async Task<string?> GetTokenAsync() =>
        await devices.GetAsync() is { } d ? Encoding.UTF8.GetString(d.Token) : null;
}

public sealed record PairingResult(bool Ok, string Message);

public sealed class PairingService(IBooksApi api, IDeviceStore devices, ITillSyncService sync)
{
    public async Task<PairingResult> PairAsync(string code, CancellationToken ct = default)
    {
        PairReply? reply;
        try
        {
            reply = await api.PairAsync(code, Environment.MachineName, ct);
        }
        catch (HttpRequestException)
        {
            return new(false, TillSyncService.OfflineText);
        }
        if (reply is null)
            return new(false, "Jaldevio Books does not know that code. Check it with the office and type it again.");
        await devices.SaveAsync(new(reply.DeviceId, reply.TillName, reply.OutletName, Encoding.UTF8.GetBytes(reply.Token)));
        var first = await sync.SyncAsync(ct);
        return new(true, $"This till is paired as {reply.TillName} at {reply.OutletName}."
            + (first.State == SyncState.Synced ? "" : " " + first.Message));
    }
}
