using System.Text.Json;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Sales;
using Jaldevio.Retail.Core.Shifts;
using Jaldevio.Retail.Core.Staff;
using Microsoft.Data.Sqlite;

namespace Jaldevio.Retail.Data;

public abstract class Store(RetailDatabase db)
{
    /// <summary>
    /// Stored rows and outbox bodies use these settings (camelCase names). Changing them would
    /// change how saved JSON is read.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static string ToJson<T>(T value) => JsonSerializer.Serialize(value, Json);

    internal static T FromJson<T>(SqliteDataReader r, int i) => JsonSerializer.Deserialize<T>(r.GetString(i), Json)!;

    /// <summary>
    /// The outbox row is written inside the caller's transaction, so it exists only if the change
    /// commits.
    /// </summary>
    internal static void Queue<T>(Tx tx, Guid itemId, string kind, T body) =>
        tx.Exec("INSERT INTO outbox(item_id, kind, body) VALUES($0, $1, $2)", itemId, kind, ToJson(body));

    internal static void Audit(Tx tx, string action, Guid userId, string detail, DateTimeOffset at) =>
        tx.Exec("INSERT INTO audit(action, user_id, detail, at) VALUES($0, $1, $2, $3)", action, userId, detail, at);

    /// <summary>
    /// Each call uses one connection and one transaction. An exception skips Commit, and disposing
    /// the transaction rolls it back. The work runs synchronously.
    /// </summary>
    private protected Task<T> Run<T>(Func<Tx, T> work)
    {
        using var c = db.Open();
        using var t = c.BeginTransaction();
        var result = work(new Tx(c, t));
        t.Commit();
        return Task.FromResult(result);
    }

    private protected Task Write(Action<Tx> work) => Run(tx => { work(tx); return 0; });
}

public sealed class CatalogueStore(RetailDatabase db) : Store(db), ICatalogueStore
{
    /// <summary>
    /// $0 must already be lowercased. instr gives 0 when the text is absent, so a match in either
    /// name or barcode passes. A $1 of 0 includes inactive products.
    /// </summary>
    private const string Match = "FROM products WHERE instr(lower(name), $0) + instr(lower(coalesce(barcode, '')), $0) > 0 AND ($1 = 0 OR active = 1)";

    /// <summary>
    /// Reading by position relies on the column order of the products table.
    /// </summary>
    private static CatalogueEntry Read(SqliteDataReader r) => new(r.GetGuid(0), r.GetString(1), r.N<string?>(2),
        r.GetInt64(3), r.GetDecimal(4), r.GetBoolean(5), r.GetBoolean(6), r.GetDecimal(7));

    public Task<int> CountAsync() => Run(tx => Convert.ToInt32(tx.Scalar("SELECT COUNT(*) FROM products")));

    public Task<CataloguePage> SearchPageAsync(string query, int skip, int take, bool activeOnly, CancellationToken ct = default) => Run(tx =>
    {
        var q = query.Trim().ToLowerInvariant();
        // Ordering by id after name keeps paging stable when names repeat.
        return new CataloguePage(tx.Query($"SELECT * {Match} ORDER BY name COLLATE NOCASE, id LIMIT $2 OFFSET $3", Read, q, activeOnly, take, skip),
            Convert.ToInt32(tx.Scalar($"SELECT COUNT(*) {Match}", q, activeOnly)));
    });

    public Task<CatalogueEntry?> FindByBarcodeAsync(string barcode) =>
        Run(tx => tx.Query("SELECT * FROM products WHERE barcode = $0", Read, barcode.Trim()).FirstOrDefault());

    public Task UpsertAsync(IEnumerable<CatalogueEntry> entries) => Write(tx =>
    {
        foreach (var e in entries)
            tx.Exec("INSERT OR REPLACE INTO products VALUES($0, $1, $2, $3, $4, $5, $6, $7)",
                e.ProductId, e.Name, e.Barcode, e.PriceMinor, e.VatPercent, e.IsActive, e.IsWeighed, e.Stock);
    });
}

public sealed class CashierStore(RetailDatabase db) : Store(db), ICashierStore
{
    private static CashierRecord Read(SqliteDataReader r) => new(r.GetGuid(0), r.GetString(1), r.GetString(2), r.N<string?>(3));

    public Task<IReadOnlyList<CashierRecord>> ListAsync() =>
        Run(tx => tx.Query("SELECT * FROM cashiers ORDER BY name COLLATE NOCASE", Read));

    public Task<CashierRecord?> GetAsync(Guid userId) => Run(tx => tx.Query("SELECT * FROM cashiers WHERE id = $0", Read, userId).FirstOrDefault());

    public Task SetPinHashAsync(Guid userId, string? pinHash) => Write(tx => tx.Exec("UPDATE cashiers SET pin = $1 WHERE id = $0", userId, pinHash));

    public Task UpsertAsync(IEnumerable<CashierRecord> people) => Write(tx =>
    {
        foreach (var p in people)
            tx.Exec("INSERT INTO cashiers VALUES($0, $1, $2, $3) ON CONFLICT(id) DO UPDATE SET name = excluded.name, role = excluded.role",
                p.UserId, p.DisplayName, p.Role, p.PinHash);
    });
}

public sealed class SaleStore(RetailDatabase db) : Store(db), ISaleStore
{
    /// <summary>
    /// Reading by position relies on the column order of the sales table.
    /// </summary>
    private static SaleRecord Read(SqliteDataReader r) => new(r.GetGuid(0), r.GetString(1), r.GetString(2),
        r.GetFieldValue<DateTimeOffset>(3), r.GetGuid(4), r.GetString(5), FromJson<List<CartLine>>(r, 6), FromJson<List<PaymentEntry>>(r, 7),
        FromJson<CartTotals>(r, 8), r.GetInt64(9), (PaymentMethod)r.GetInt32(10), r.GetInt64(11), r.GetInt64(12), r.GetBoolean(13),
        r.N<string?>(14), r.GetBoolean(15));

    private static ReturnRecord ReadReturn(SqliteDataReader r) => FromJson<ReturnRecord>(r, 0);

    internal static IReadOnlyList<SaleRecord> ForShift(Tx tx, string shiftId) =>
        tx.Query("SELECT * FROM sales WHERE shift_id = $0 ORDER BY at DESC, receipt_no DESC", Read, shiftId);

    internal static IReadOnlyList<ReturnRecord> ReturnsForShift(Tx tx, string shiftId) =>
        tx.Query("SELECT body FROM returns WHERE shift_id = $0 ORDER BY rowid", ReadReturn, shiftId);

    private static void Stock(Tx tx, IEnumerable<(Guid Product, decimal Change)> changes)
    {
        foreach (var (product, change) in changes)
            tx.Exec("UPDATE products SET stock = stock + $1 WHERE id = $0", product, change);
    }

    public Task<SaleRecord> SaveAsync(SaleRecord draft) => Run(tx =>
    {
        // The receipt number is the row count plus one, in six digits: 41 sales give R000042.
        var s = draft with { ReceiptNo = $"R{(long)tx.Scalar("SELECT COUNT(*) FROM sales")! + 1:000000}" };
        tx.Exec("INSERT INTO sales VALUES($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15)",
            s.SaleId, s.ReceiptNo, s.ShiftId, s.At, s.CashierId, s.CashierName, ToJson(s.Lines), ToJson(s.Payments), ToJson(s.Totals),
            s.TipMinor, (int)s.TipMethod, s.ChangeMinor, s.CatalogueVersion, s.IsVoided, s.VoidReason, s.Printed);
        // Selling lowers stock by the quantity sold, fractional for weighed goods.
        Stock(tx, s.Lines.Select(l => (l.ProductId, -l.Quantity)));
        Queue(tx, s.SaleId, "sale", s);
        return s;
    });

    public Task MarkPrintedAsync(Guid saleId) => Write(tx => tx.Exec("UPDATE sales SET printed = 1 WHERE id = $0", saleId));

    public Task<SaleRecord> VoidAsync(Guid saleId, string reason, Guid approvedBy, string byName, DateTimeOffset at) => Run(tx =>
    {
        // Single throws if the sale id is not found.
        var s = tx.Query("SELECT * FROM sales WHERE id = $0", Read, saleId).Single() with { IsVoided = true, VoidReason = reason };
        tx.Exec("UPDATE sales SET voided = 1, void_reason = $1 WHERE id = $0", saleId, reason);
        // A void puts the sold quantities back into stock.
        Stock(tx, s.Lines.Select(l => (l.ProductId, l.Quantity)));
        // The void gets its own outbox id because the sale id was already used for its "sale"
        // item.
        Queue(tx, Guid.NewGuid(), "void", new { Sale = s, approvedBy, byName, at });
        return s;
    });

    public Task<IReadOnlyList<SaleRecord>> ListForShiftAsync(string shiftId) => Run(tx => ForShift(tx, shiftId));

    public Task<SaleRecord?> FindByReceiptAsync(string receiptNo) =>
        Run(tx => tx.Query("SELECT * FROM sales WHERE receipt_no = $0", Read, receiptNo.Trim().ToUpperInvariant()).FirstOrDefault());

    public Task SaveReturnAsync(ReturnRecord refund) => Write(tx =>
    {
        tx.Exec("INSERT INTO returns VALUES($0, $1, $2, $3)", refund.ReturnId, refund.SaleId, refund.ShiftId, ToJson(refund));
        // A return puts its quantities back into stock.
        Stock(tx, refund.Lines.Select(l => (l.ProductId, l.Quantity)));
        Queue(tx, refund.ReturnId, "return", refund);
    });

    public Task<IReadOnlyList<ReturnRecord>> ReturnsForSaleAsync(Guid saleId) =>
        Run(tx => tx.Query("SELECT body FROM returns WHERE sale_id = $0 ORDER BY rowid", ReadReturn, saleId));

    public Task<IReadOnlyList<ReturnRecord>> ReturnsForShiftAsync(string shiftId) => Run(tx => ReturnsForShift(tx, shiftId));
}

public sealed class ShiftStore(RetailDatabase db) : Store(db), IShiftStore
{
    private static ShiftRecord Read(SqliteDataReader r) => new(r.GetString(0), r.GetFieldValue<DateTimeOffset>(1), r.GetGuid(2),
        r.GetString(3), r.GetInt64(4), r.N<DateTimeOffset?>(5), r.N<string?>(6), r.N<long?>(7));

    private static ShiftRecord? Find(Tx tx, string where, params object?[] args) => tx.Query($"SELECT * FROM shifts WHERE {where}", Read, args).FirstOrDefault();

    public Task<ShiftRecord?> GetOpenAsync() => Run(tx => Find(tx, "closed_at IS NULL"));

    public Task<ShiftRecord> OpenAsync(Guid byId, string byName, long openingFloatMinor, DateTimeOffset at) => Run(tx =>
    {
        // The check runs in the same transaction as the insert below.
        if (Find(tx, "closed_at IS NULL") is not null)
            throw new InvalidOperationException("A shift is already open. Close it before opening another.");
        // The shift id is the local opening time to the second.
        var shift = new ShiftRecord(at.ToLocalTime().ToString("yyyyMMdd-HHmmss"), at, byId, byName, openingFloatMinor);
        tx.Exec("INSERT INTO shifts VALUES($0, $1, $2, $3, $4, NULL, NULL, NULL)", shift.ShiftId, at, byId, byName, openingFloatMinor);
        Queue(tx, Guid.NewGuid(), "shift", shift);
        return shift;
    });

    public Task<ShiftRecord> CloseAsync(string shiftId, Guid byId, string byName, long countedMinor, DateTimeOffset at) => Run(tx =>
    {
        // The shift must exist; a missing id throws here.
        var shift = Find(tx, "id = $0", shiftId)! with { ClosedAt = at, ClosedByName = byName, CountedMinor = countedMinor };
        tx.Exec("UPDATE shifts SET closed_at = $1, closed_name = $2, counted = $3 WHERE id = $0", shiftId, at, byName, countedMinor);
        Queue(tx, Guid.NewGuid(), "shift", shift);
        return shift;
    });

    public Task AddCashMoveAsync(string shiftId, long amountMinor, string note, Guid byId, DateTimeOffset at) =>
        Write(tx => tx.Exec("INSERT INTO cash_moves(shift_id, amount, note, by_id, at) VALUES($0, $1, $2, $3, $4)", shiftId, amountMinor, note, byId, at));

    /// <summary>
    /// All parts of the summary are read in one transaction, so they agree with each other.
    /// </summary>
    public Task<ShiftSummary> SummariseAsync(string shiftId) => Run(tx => ShiftTotals.Summarise(Find(tx, "id = $0", shiftId)!,
        SaleStore.ForShift(tx, shiftId), SaleStore.ReturnsForShift(tx, shiftId),
        tx.Query("SELECT shift_id, amount, note, at FROM cash_moves WHERE shift_id = $0 ORDER BY id",
            r => new CashMove(r.GetString(0), r.GetInt64(1), r.GetString(2), r.GetFieldValue<DateTimeOffset>(3)), shiftId)));
}

public sealed class SyncStateStore(RetailDatabase db) : Store(db), ISyncStateStore
{
    public Task<SyncStateRecord> GetAsync() => Run(tx => tx.Query("SELECT version, synced_at FROM sync_state",
        r => new SyncStateRecord(r.GetInt64(0), r.N<DateTimeOffset?>(1))).FirstOrDefault() ?? new(0, null));

    public Task SaveAsync(SyncStateRecord state) =>
        Write(tx => tx.Exec("INSERT OR REPLACE INTO sync_state VALUES(1, $0, $1)", state.CatalogueVersion, state.CatalogueSyncedAt));
}

public sealed class DeviceStore(RetailDatabase db) : Store(db), IDeviceStore
{
    public Task<DeviceRecord?> GetAsync() => Run(tx => tx.Query("SELECT device_id, till_name, outlet_name, token FROM device",
        r => new DeviceRecord(r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetFieldValue<byte[]>(3))).FirstOrDefault());

    public Task SaveAsync(DeviceRecord d) =>
        Write(tx => tx.Exec("INSERT OR REPLACE INTO device VALUES(1, $0, $1, $2, $3)", d.DeviceId, d.TillName, d.OutletName, d.Token));
}

public sealed class AuditLog(RetailDatabase db) : Store(db), IAuditLog
{
    public Task WriteAsync(string action, Guid userId, string detail, DateTimeOffset at) => Write(tx => Audit(tx, action, userId, detail, at));
}

public sealed class OutboxStore(RetailDatabase db) : Store(db), IOutboxStore
{
    public Task<IReadOnlyList<OutboxItem>> PendingAsync(int max) => Run(tx => tx.Query(
        "SELECT id, item_id, kind, body FROM outbox WHERE sent_at IS NULL ORDER BY id LIMIT $0",
        r => new OutboxItem(r.GetInt64(0), r.GetGuid(1), r.GetString(2), r.GetString(3)), max));

    /// <summary>
    /// The sent time is stored in UTC.
    /// </summary>
    public Task MarkSentAsync(long id) => Write(tx => tx.Exec("UPDATE outbox SET sent_at = $1 WHERE id = $0", id, DateTimeOffset.UtcNow));

    public Task<int> CountPendingAsync() => Run(tx => Convert.ToInt32(tx.Scalar("SELECT COUNT(*) FROM outbox WHERE sent_at IS NULL")));
}

public sealed class SettingsStore(RetailDatabase db) : Store(db), ISettingsStore
{
    public Task<TillSettings> GetAsync() => Run(tx => tx.Query("SELECT value FROM settings WHERE key = 'till'", r => FromJson<TillSettings>(r, 0))
        .FirstOrDefault() ?? new(new("", false), new("", 42)));

    public Task SaveAsync(TillSettings settings) => Write(tx => tx.Exec("INSERT OR REPLACE INTO settings VALUES('till', $0)", ToJson(settings)));
}
