using Jaldevio.Retail.Core.Printing;
using Jaldevio.Retail.Core.Sales;
using Jaldevio.Retail.Core.Shifts;
using Jaldevio.Retail.Core.Staff;

namespace Jaldevio.Retail.Core;

/// <summary>Seals local secrets (the database key, the device token); DPAPI on Windows.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data);
    /// <exception cref="System.Security.Cryptography.CryptographicException">When it cannot.</exception>
    byte[] Unprotect(byte[] data);
}

public sealed record CataloguePage(IReadOnlyList<CatalogueEntry> Items, int Total);

public interface ICatalogueStore
{
    Task<int> CountAsync();
    /// <summary>Matches name or barcode, case-insensitive, ordered by name.</summary>
    Task<CataloguePage> SearchPageAsync(string query, int skip, int take, bool activeOnly, CancellationToken ct = default);
    Task<CatalogueEntry?> FindByBarcodeAsync(string barcode);
    Task UpsertAsync(IEnumerable<CatalogueEntry> entries);
}

public interface ICashierStore
{
    Task<IReadOnlyList<CashierRecord>> ListAsync();
    Task<CashierRecord?> GetAsync(Guid userId);
    Task SetPinHashAsync(Guid userId, string? pinHash);
    /// <summary>From a sync: keeps each person's local PIN hash.</summary>
    Task UpsertAsync(IEnumerable<CashierRecord> people);
}

public interface ISaleStore
{
    /// <summary>Assigns the receipt number, lowers stock and queues the sale, in one transaction.</summary>
    Task<SaleRecord> SaveAsync(SaleRecord draft);
    Task MarkPrintedAsync(Guid saleId);
    Task<SaleRecord> VoidAsync(Guid saleId, string reason, Guid approvedBy, string byName, DateTimeOffset at);
    /// <summary>Newest first.</summary>
    Task<IReadOnlyList<SaleRecord>> ListForShiftAsync(string shiftId);
    Task<SaleRecord?> FindByReceiptAsync(string receiptNo);
    Task SaveReturnAsync(ReturnRecord refund);
    Task<IReadOnlyList<ReturnRecord>> ReturnsForSaleAsync(Guid saleId);
    Task<IReadOnlyList<ReturnRecord>> ReturnsForShiftAsync(string shiftId);
}

public interface IShiftStore
{
    Task<ShiftRecord?> GetOpenAsync();
    /// <summary>Refuses when a shift is open. The id is the local opening time, yyyyMMdd-HHmmss.</summary>
    Task<ShiftRecord> OpenAsync(Guid byId, string byName, long openingFloatMinor, DateTimeOffset at);
    Task<ShiftRecord> CloseAsync(string shiftId, Guid byId, string byName, long countedMinor, DateTimeOffset at);
    /// <summary>Positive is paid in, negative paid out.</summary>
    Task AddCashMoveAsync(string shiftId, long amountMinor, string note, Guid byId, DateTimeOffset at);
    Task<ShiftSummary> SummariseAsync(string shiftId);
}

public sealed record SyncStateRecord(long CatalogueVersion, DateTimeOffset? CatalogueSyncedAt);

public interface ISyncStateStore
{
    Task<SyncStateRecord> GetAsync();
    Task SaveAsync(SyncStateRecord state);
}

public sealed record DeviceRecord(Guid DeviceId, string TillName, string OutletName, byte[] Token);

public interface IDeviceStore
{
    /// <summary>Null until the till is paired.</summary>
    Task<DeviceRecord?> GetAsync();
    Task SaveAsync(DeviceRecord device);
}

public interface IAuditLog
{
    Task WriteAsync(string action, Guid userId, string detail, DateTimeOffset at);
}

/// <summary>Kind is sale, void, return or shift; the body is the record as JSON.</summary>
public sealed record OutboxItem(long Id, Guid ItemId, string Kind, string Body);

public interface IOutboxStore
{
    Task<IReadOnlyList<OutboxItem>> PendingAsync(int max);
    Task MarkSentAsync(long id);
    Task<int> CountPendingAsync();
}

public sealed record TillSettings(ReceiptSettings Receipt, PrinterProfile Printer);

public interface ISettingsStore
{
    /// <summary>Never saved: empty business name, tips off, no printer, 42 columns.</summary>
    Task<TillSettings> GetAsync();
    Task SaveAsync(TillSettings settings);
}
