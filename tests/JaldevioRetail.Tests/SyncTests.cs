/*
 * Drives pairing, catalogue sync, the outbox sender and the update check against a fake Books
 * handler. The handler records each request's path, bearer header and body, and answers from a
 * function the test gives it. Wire builds one DeviceTokenProvider over the stored device and
 * shares it between the outbox sender and the sync service. A till with no stored device therefore
 * syncs to NotPaired until pairing or Paired saves one. All else runs on a TestDb's real stores.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Hardening;
using Jaldevio.Retail.Sync;

public class SyncTests
{
    static readonly DateTimeOffset At = new(2026, 3, 2, 8, 0, 0, TimeSpan.Zero);

    sealed class Books(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Requests are kept in arrival order: path with query, Authorization header text or null,
        /// and body.
        /// </summary>
        public List<(string Call, string? Auth, string Body)> Seen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            // The body is read before answering so the answer function can match on it.
            var body = req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct);
            Seen.Add((req.RequestUri!.PathAndQuery, req.Headers.Authorization?.ToString(), body));
            return answer(req, body);
        }
    }

    sealed record AppVersion(string Version) : IAppVersion;

    static HttpResponseMessage Json(object value) => new(HttpStatusCode.OK) { Content = JsonContent.Create(value) };

    /// <summary>
    /// The trailing slash keeps relative request paths under /api/till/, as the recorded call
    /// catalogue?since=7 shows.
    /// </summary>
    static BooksApi Api(Books books) => new(new HttpClient(books) { BaseAddress = new("http://books.test/api/till/") });

    static (TillSyncService Sync, OutboxSender Outbox) Wire(TestDb db, Books books)
    {
        var api = Api(books);
        var tokens = new DeviceTokenProvider(db.GetRequiredService<IDeviceStore>());
        var outbox = new OutboxSender(db.GetRequiredService<IOutboxStore>(), api, tokens);
        return (new TillSyncService(api, tokens, db.GetRequiredService<ICatalogueStore>(), db.GetRequiredService<ICashierStore>(),
            db.GetRequiredService<ISyncStateStore>(), outbox, TimeProvider.System), outbox);
    }

    static Task Paired(TestDb db) =>
        db.GetRequiredService<IDeviceStore>().SaveAsync(new(Guid.NewGuid(), "Till 1", "Kampala Road", Encoding.UTF8.GetBytes("tok")));

    [Fact]
    public async Task PairingThenSyncBringsProductsAndStaffAndAsksFromTheStoredVersion()
    {
        using var db = new TestDb();
        var manager = Guid.NewGuid();
        // Only a request with since=0 gets products and staff. Any other catalogue request gets
        // empty lists at version 7, so a second sync changes nothing locally.
        var books = new Books((req, _) => req.RequestUri!.AbsolutePath switch
        {
            "/api/till/pair" => Json(new { deviceId = Guid.NewGuid(), token = "tok-1", tillName = "Till 1", outletName = "Kampala Road" }),
            _ when req.RequestUri.Query == "?since=0" => Json(new
            {
                version = 7,
                products = new[]
                {
                    new { productId = Guid.NewGuid(), name = "Sugar 1kg", barcode = "6001", priceMinor = 5000, vatPercent = 18, isActive = true, isWeighed = false, stock = 40 },
                    new { productId = Guid.NewGuid(), name = "Rice (kg)", barcode = "2100", priceMinor = 4500, vatPercent = 0, isActive = true, isWeighed = true, stock = 50 },
                },
                staff = new[] { new { userId = manager, displayName = "Grace", role = "manager" }, new { userId = Guid.NewGuid(), displayName = "Sarah", role = "cashier" } },
            }),
            _ => Json(new { version = 7, products = Array.Empty<object>(), staff = Array.Empty<object>() }),
        });
        var (sync, _) = Wire(db, books);
        var pairing = new PairingService(Api(books), db.GetRequiredService<IDeviceStore>(), sync);

        // Pairing stores the device from the reply and then runs a first sync, which asks with
        // since=0.
        var result = await pairing.PairAsync("KLA-4821");

        Assert.True(result.Ok, result.Message);
        Assert.Equal("Till 1", (await db.GetRequiredService<IDeviceStore>().GetAsync())!.TillName);
        Assert.Equal(SyncState.Synced, sync.Latest.State);
        var rice = await db.GetRequiredService<ICatalogueStore>().FindByBarcodeAsync("2100");
        Assert.True(rice!.IsWeighed);
        Assert.Equal(2, await db.GetRequiredService<ICatalogueStore>().CountAsync());
        var people = db.GetRequiredService<ICashierStore>();
        Assert.Equal("manager", (await people.GetAsync(manager))!.Role);
        Assert.Equal(2, (await people.ListAsync()).Count);
        var state = await db.GetRequiredService<ISyncStateStore>().GetAsync();
        // The version from the reply is stored and sent as since on the next sync.
        Assert.Equal(7, state.CatalogueVersion);
        Assert.NotNull(state.CatalogueSyncedAt);

        // A PIN set on the till survives the next sync, which asks only for what changed.
        await people.SetPinHashAsync(manager, "local-hash");
        Assert.Equal(SyncState.Synced, (await sync.SyncAsync()).State);
        // The staff upsert from the sync leaves the locally set hash in place.
        Assert.Equal("local-hash", (await people.GetAsync(manager))!.PinHash);
        Assert.Equal("/api/till/catalogue?since=7", books.Seen[^1].Call);
        // The token from the pairing reply, tok-1, is sent as the bearer.
        Assert.Equal("Bearer tok-1", books.Seen[^1].Auth);
    }

    [Fact]
    public async Task OutboxGoesInOrderAndStopsAtTheFirstFailure()
    {
        using var db = new TestDb();
        await Paired(db);
        var shifts = db.GetRequiredService<IShiftStore>();
        var shift = await shifts.OpenAsync(Guid.NewGuid(), "Grace", 50_000, At);
        // The open, the close and the second open each queue one shift item, three in all.
        await shifts.CloseAsync(shift.ShiftId, Guid.NewGuid(), "Grace", 50_000, At.AddHours(8));
        await shifts.OpenAsync(Guid.NewGuid(), "Grace", 50_000, At.AddDays(1));
        var store = db.GetRequiredService<IOutboxStore>();
        var queued = (await store.PendingAsync(10)).Select(i => i.ItemId).ToList();
        Assert.Equal(3, queued.Count);
        var down = true;
        // While down is true, only the request whose body holds the second item's id gets a 500.
        var books = new Books((_, body) => down && body.Contains(queued[1].ToString()) ? new(HttpStatusCode.InternalServerError) : new(HttpStatusCode.OK));
        var (_, outbox) = Wire(db, books);

        // SendAsync returns how many items went. The first succeeds, the second fails and stops
        // the run, and the third is not tried.
        Assert.Equal(1, await outbox.SendAsync());
        Assert.Equal(2, await store.CountPendingAsync());
        down = false;
        // The next run resumes at the failed item, and the first is not sent again.
        Assert.Equal(2, await outbox.SendAsync());
        Assert.Equal(0, await store.CountPendingAsync());

        var sent = books.Seen.Select(s => JsonDocument.Parse(s.Body).RootElement).ToList();
        // The items were sent in this order: item 0, item 1 (failed), item 1 again, item 2.
        Assert.Equal([queued[0], queued[1], queued[1], queued[2]], sent.Select(e => e.GetProperty("id").GetGuid()));
        Assert.All(sent, e => Assert.Equal("shift", e.GetProperty("kind").GetString()));
        // Each posted item carries the stored body under body, with id and kind beside it.
        Assert.Equal(shift.ShiftId, sent[0].GetProperty("body").GetProperty("shiftId").GetString());
    }

    [Fact]
    public async Task UnpairedUnreachableAndRefusedSyncsSaySo()
    {
        using var db = new TestDb();
        // Every request throws, as when the network is down.
        var (sync, _) = Wire(db, new Books((_, _) => throw new HttpRequestException("No route to host")));
        // Without a stored device the sync stops at NotPaired.
        Assert.Equal(SyncState.NotPaired, (await sync.SyncAsync()).State);
        await Paired(db);

        var seen = new List<SyncOutcome>();
        // Changed fires with each outcome, and collecting them shows it fired once.
        sync.Changed += seen.Add;
        var offline = await sync.SyncAsync();
        Assert.Equal(SyncState.Offline, offline.State);
        // BooksLinkRules maps Offline to Unreachable.
        Assert.Equal(BooksLink.Unreachable, BooksLinkRules.From(offline.State));
        Assert.Equal([offline], seen);

        // A 401 answer gives Refused, and Latest holds that outcome.
        var (refusing, _) = Wire(db, new Books((_, _) => new(HttpStatusCode.Unauthorized)));
        var refused = await refusing.SyncAsync();
        Assert.Equal(SyncState.Refused, refused.State);
        Assert.Equal(BooksLink.Refused, BooksLinkRules.From(refused.State));
        Assert.Equal(refused, refusing.Latest);
        // Neither failing sync wrote any products.
        Assert.Equal(0, await db.GetRequiredService<ICatalogueStore>().CountAsync());
    }

    [Fact]
    public async Task UpdateCheckComparesWithTheMinimumAndTheLatest()
    {
        async Task<UpdateStatus> Check(string mine, string url)
        {
            // Each check gets its own service, and the server reports latest 2.1.0 and minimum
            // 2.0.0.
            var updates = new UpdateCheckService(Api(new Books((_, _) => Json(new { latest = "2.1.0", minimum = "2.0.0", downloadUrl = url }))), new AppVersion(mine));
            var changed = new TaskCompletionSource<UpdateStatus>();
            updates.Changed += s => changed.TrySetResult(s);
            updates.Start();
            // Start is called twice, and TrySetResult keeps the first status if Changed is raised
            // more than once.
            updates.Start();
            return await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }

        // 1.9.3 is below the minimum, so the update is Required, and an https link can be
        // downloaded.
        var required = await Check("1.9.3", "https://downloads.example.com/till");
        Assert.Equal(UpdateState.Required, required.State);
        Assert.True(required.CanDownload);
        // 2.0.1 meets the minimum but is below the latest, so the update is Available, and a plain
        // http link cannot be downloaded.
        var available = await Check("2.0.1", "http://downloads.example.com/till");
        Assert.Equal((UpdateState.Available, "2.1.0"), (available.State, available.Latest));
        Assert.False(available.CanDownload);
        // At the latest version there is nothing to download, even with an https link.
        var upToDate = await Check("2.1.0", "https://downloads.example.com/till");
        Assert.Equal((UpdateState.UpToDate, false), (upToDate.State, upToDate.CanDownload));
    }
}
