/*
 * Runs the stores, database setup, maintenance, recovery restore and sign-in against an encrypted
 * SQLite file from a TestDb that each test disposes. Results are checked by reading back through
 * the stores, by reopening the file through a new RetailDatabase, or by reading the outbox rows
 * that shifts, sales, voids and returns queue. Some tests break the file or its key on purpose to
 * reach the refusal and restore paths.
 */
using System.Text;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Sales;
using Jaldevio.Retail.Core.Staff;
using Jaldevio.Retail.Data;

public class DataTests
{
    /// <summary>Stands in for DPAPI under another Windows user: it seals differently from PlainProtector.</summary>
    sealed class OtherUserProtector : ISecretProtector
    {
        /// <summary>
        /// Inverting every byte seals differently from PlainProtector. Inverting twice gives the
        /// input back, so Unprotect is the same operation.
        /// </summary>
        public byte[] Protect(byte[] data) => data.Select(b => (byte)~b).ToArray();
        public byte[] Unprotect(byte[] data) => Protect(data);
    }

    static readonly DateTimeOffset At = new(2026, 3, 2, 8, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Every test product costs 10,000 at 18% VAT with stock 10, so the stock and cash figures
    /// below are built from these.
    /// </summary>
    static CatalogueEntry P(string name, string? code, bool active = true) => new(Guid.NewGuid(), name, code, 10_000, 18, active, false, 10);

    static async Task<SaleRecord> Sell(TestDb db, string shiftId, CatalogueEntry item, int qty)
    {
        var cart = new Cart();
        for (var i = 0; i < qty; i++)
            cart.Add(item);
        // The sale is paid exactly, qty × 10,000 in cash with tip 0, so Build does not give null.
        var sale = SaleBuilder.Build(cart, [new(PaymentMethod.Cash, qty * 10_000, null, null)], Guid.NewGuid(), At, Guid.NewGuid(), "Amina", shiftId, 1, 0)!;
        // The record returned by the store is the one to keep, since it carries the receipt number
        // assigned on save.
        return await db.GetRequiredService<ISaleStore>().SaveAsync(sale);
    }

    [Fact]
    public async Task DatabaseIsEncryptedReopenedAndRefusedWithAnotherKeyOrNewerSchema()
    {
        using var db = new TestDb();
        await db.GetRequiredService<ISettingsStore>().SaveAsync(new(new("Duka", true), new("tcp:localhost:9100", 32)));
        // A plain SQLite file begins with the 15 bytes SQLite format 3, so a difference here shows
        // the file on disk is encrypted.
        Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(db.Options.DatabasePath), 0, 15));
        RetailDatabase Fresh() => new(db.Options, new PlainProtector());
        // Initialize on a new RetailDatabase reopens the existing file with the stored key, and
        // the saved settings read back.
        Fresh().Initialize();
        Assert.Equal("Duka", (await new SettingsStore(Fresh()).GetAsync()).Receipt.BusinessName);

        using (var c = Fresh().Open())
            new Microsoft.Data.Sqlite.SqliteCommand("PRAGMA user_version = 2", c).ExecuteNonQuery();
        Assert.Throws<SchemaTooNewException>(() => Fresh().Initialize());

        // A key file with the wrong contents, and then no key file at all, each make Initialize
        // throw DatabaseKeyUnreadableException.
        File.WriteAllBytes(db.Options.KeyFile, new byte[32]);
        Assert.Throws<DatabaseKeyUnreadableException>(() => Fresh().Initialize());
        File.Delete(db.Options.KeyFile);
        Assert.Throws<DatabaseKeyUnreadableException>(() => Fresh().Initialize());
    }

    [Fact]
    public async Task SaleIsSavedVoidedAndPartlyReturned()
    {
        using var db = new TestDb();
        var (catalogue, sales, shifts) = (db.GetRequiredService<ICatalogueStore>(), db.GetRequiredService<ISaleStore>(), db.GetRequiredService<IShiftStore>());
        var soap = P("Soap", "111");
        await catalogue.UpsertAsync([soap]);
        var shift = await shifts.OpenAsync(Guid.NewGuid(), "Amina", 50_000, At);
        // Only one shift may be open at a time, so a second OpenAsync throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shifts.OpenAsync(Guid.NewGuid(), "Bo", 0, At));
        // The −5,000 cash move is a payout. It appears as PaidOut 5,000 in the summary and queues
        // no outbox item.
        await shifts.AddCashMoveAsync(shift.ShiftId, -5_000, "Airtime", Guid.NewGuid(), At);

        var first = await Sell(db, shift.ShiftId, soap, 1);
        var second = await Sell(db, shift.ShiftId, soap, 3);
        // Receipt numbers are assigned in save order.
        Assert.Equal(("R000001", "R000002"), (first.ReceiptNo, second.ReceiptNo));
        // Stock of 10, less 1 and 3 sold, leaves 6.
        Assert.Equal(6, (await catalogue.FindByBarcodeAsync("111"))!.Stock);

        var approver = Guid.NewGuid();
        var voided = await sales.VoidAsync(first.SaleId, "Test sale", approver, "Sam", At);
        // The sale is read back by its receipt number, so the return is built from the stored
        // record.
        var (refund, _) = ReturnRules.Build((await sales.FindByReceiptAsync("R000002"))!, [],
            new Dictionary<Guid, decimal> { [second.Lines[0].LineId] = 2 }, PaymentMethod.Cash, "Broken", Guid.NewGuid(), shift.ShiftId, "Sam", At);
        await sales.SaveReturnAsync(refund!);
        Assert.True(voided.IsVoided);
        // The void puts back 1 and the return puts back 2: 6 + 1 + 2 = 9.
        Assert.Equal(9, (await catalogue.FindByBarcodeAsync("111"))!.Stock);
        Assert.Single(await sales.ReturnsForSaleAsync(second.SaleId));

        var sent = await db.GetRequiredService<IOutboxStore>().PendingAsync(10);
        // Outbox items queue in the order the changes were made: the shift open, both sales, the
        // void and the return.
        Assert.Equal(["shift", "sale", "sale", "void", "return"], sent.Select(o => o.Kind));
        // The void item's body carries the whole sale under sale, plus the approver, the name and
        // the time.
        var v = System.Text.Json.JsonDocument.Parse(sent[3].Body).RootElement;
        Assert.Equal((first.SaleId, approver, "Sam", At), (v.GetProperty("sale").GetProperty("saleId").GetGuid(),
            v.GetProperty("approvedBy").GetGuid(), v.GetProperty("byName").GetString(), v.GetProperty("at").GetDateTimeOffset()));
        var sum = await shifts.SummariseAsync(shift.ShiftId);
        // The summary leaves out the voided sale. That gives one sale with 30,000 cash, a void
        // value of 10,000, a refund of 2 × 10,000 = 20,000 and 5,000 paid out.
        Assert.Equal((1, 30_000, 1, 10_000, 1, 20_000, 5_000), (sum.SaleCount, sum.CashTakingsMinor, sum.VoidCount, sum.VoidValueMinor,
            sum.ReturnCount, sum.CashRefundsMinor, sum.PaidOutMinor));
    }

    [Fact]
    public async Task ProductSearchPagesAndFindsByBarcode()
    {
        using var db = new TestDb();
        var catalogue = db.GetRequiredService<ICatalogueStore>();
        await catalogue.UpsertAsync([P("Milk", "5001"), P("bread", "5002"), P("Apple", null), P("Butter", "7003"), P("Beans", "5004", false)]);
        // Page numbers start at 0. Page 1 of size 2, over the four active products sorted by name
        // ignoring case (Apple, bread, Butter, Milk), gives bread and Butter, and Total counts all
        // four.
        var page = await catalogue.SearchPageAsync("", 1, 2, activeOnly: true);
        Assert.Equal(4, page.Total);
        Assert.Equal(["bread", "Butter"], page.Items.Select(p => p.Name));
        // Search text also matches barcodes, here the three containing 500. Inactive Beans is
        // included because activeOnly is false.
        var byCode = await catalogue.SearchPageAsync("500", 0, 10, activeOnly: false);
        Assert.Equal(["Beans", "bread", "Milk"], byCode.Items.Select(p => p.Name));
        // Name matching ignores case.
        Assert.Equal("BREAD", (await catalogue.SearchPageAsync("BREAD", 0, 10, true)).Items.Single().Name.ToUpper());
        Assert.Equal("Butter", (await catalogue.FindByBarcodeAsync("7003"))!.Name);
        Assert.Null(await catalogue.FindByBarcodeAsync("9999"));
    }

    [Fact]
    public async Task DamagedDatabaseIsRestoredFromTheNewestBackup()
    {
        using var db = new TestDb();
        var maintenance = db.GetRequiredService<DatabaseMaintenance>();
        await db.GetRequiredService<ICatalogueStore>().UpsertAsync([P("Soap", "111")]);
        var folder = Path.Combine(db.Folder, "backups");
        // No backups are listed before the first Backup call.
        Assert.Empty(maintenance.ListBackups(folder));
        var backup = maintenance.Backup(folder);
        Assert.Equal(backup, maintenance.ListBackups(folder).Single().Path);
        // The backup's first byte is not the S of a plain SQLite header, so backups stay encrypted
        // too.
        Assert.NotEqual((byte)'S', File.ReadAllBytes(backup)[0]);

        // Pooled connections can hold the file open, and clearing them lets the test write over
        // it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Writing 3,000 zero bytes from offset 5,000 damages the file's pages, so the integrity
        // check fails.
        using (var f = File.OpenWrite(db.Options.DatabasePath))
        {
            f.Position = 5000;
            f.Write(new byte[3000]);
        }
        Assert.False(maintenance.CheckIntegrity().Ok);

        // The first folder does not exist and is passed over. The newest backup in the second
        // folder is restored, and the damaged file is kept under another name.
        var outcome = maintenance.RestoreLatest([Path.Combine(db.Folder, "none"), folder]);
        Assert.True(outcome.Restored, outcome.Message);
        Assert.True(File.Exists(outcome.DamagedKeptAs));
        Assert.True(maintenance.CheckIntegrity().Ok);
        // The product saved before the backup is back.
        Assert.Equal(1, await db.GetRequiredService<ICatalogueStore>().CountAsync());
    }

    [Fact]
    public async Task RecoveryKeyRestoresIntoAnEmptyFolderAndAWrongKeyIsRefused()
    {
        using var db = new TestDb();
        await db.GetRequiredService<ICatalogueStore>().UpsertAsync([P("Soap", "111")]);
        await db.GetRequiredService<IDeviceStore>().SaveAsync(new(Guid.NewGuid(), "Till 1", "Kampala Road", Encoding.UTF8.GetBytes("tok")));
        var folder = Path.Combine(db.Folder, "backups");
        db.GetRequiredService<DatabaseMaintenance>().Backup(folder);
        // Create makes a fresh recovery key, and Write stores the current database key in
        // recovery.json under it.
        var key = RecoveryKey.Create();
        RecoveryKey.Write(Path.Combine(folder, "recovery.json"), db.GetRequiredService<RetailDatabase>().ReadKey(), key);

        // The target paths lie in a folder that does not exist yet.
        var target = new RetailDatabaseOptions(Path.Combine(db.Folder, "new", "till.db"), Path.Combine(db.Folder, "new", "till.key"));
        var recovery = Path.Combine(db.Folder, "new", "recovery.json");
        // A different recovery key is refused, and no database file is left behind.
        Assert.False(RecoveryRestore.Restore(folder, RecoveryKey.Create(), target.DatabasePath, target.KeyFile, recovery, new PlainProtector()).Restored);
        Assert.False(File.Exists(target.DatabasePath));

        // The key is accepted in lower case, and the restored key is sealed with a different
        // protector, as another Windows user would have.
        var outcome = RecoveryRestore.Restore(folder, key.ToLower(), target.DatabasePath, target.KeyFile, recovery, new OtherUserProtector());
        Assert.True(outcome.Restored, outcome.Message);
        var restored = new RetailDatabase(target, new OtherUserProtector());
        restored.Initialize();
        Assert.Equal(1, await new CatalogueStore(restored).CountAsync());
        // The device token saved before the backup reads back through the restored database.
        Assert.Equal("tok", await new Jaldevio.Retail.Sync.DeviceTokenProvider(new DeviceStore(restored)).GetTokenAsync());
        // Restore also writes a recovery.json at the path given in the new folder.
        Assert.True(File.Exists(recovery));
    }

    [Fact]
    public async Task SignInSetsAFirstPinCountsWrongPinsToTheLockAndRefusesAnApproverWithoutTheRole()
    {
        using var db = new TestDb();
        var people = db.GetRequiredService<ICashierStore>();
        // Amina starts with no PIN hash.
        var amina = new CashierRecord(Guid.NewGuid(), "Amina", "cashier", null);
        await people.UpsertAsync([amina]);
        var signIn = new SignInService(people, TimeProvider.System);

        // With no PIN set, the first sign-in accepts and stores the entered PIN.
        Assert.Equal(SignInStatus.Accepted, (await signIn.SignInAsync(amina.UserId, "2468")).Status);
        // Upserting the record again, as a sync does, keeps the stored PIN hash.
        await people.UpsertAsync([amina with { DisplayName = "Amina N" }]);
        Assert.True((await people.GetAsync(amina.UserId))!.HasPin);
        Assert.Equal(SignInStatus.Accepted, (await signIn.SignInAsync(amina.UserId, "2468")).Status);

        var tries = new List<int>();
        for (var i = 0; i < 4; i++)
            tries.Add((await signIn.SignInAsync(amina.UserId, "0000")).TriesLeft);
        // Each wrong PIN lowers TriesLeft, from 4 down to 1, and the fifth wrong try locks the
        // account.
        Assert.Equal([4, 3, 2, 1], tries);
        Assert.Equal(SignInStatus.TemporarilyLocked, (await signIn.SignInAsync(amina.UserId, "0000")).Status);
        // While locked, even the right PIN is refused.
        Assert.Equal(SignInStatus.TemporarilyLocked, (await signIn.SignInAsync(amina.UserId, "2468")).Status);
        // Amina, a cashier, is refused as approver with NotAllowed rather than TemporarilyLocked.
        Assert.Equal(SignInStatus.NotAllowed, (await signIn.ApproveAsync(amina.UserId, "2468")).Status);
    }
}
