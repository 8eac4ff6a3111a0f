/*
 * Prints through ReceiptPrinting to a TCP listener on a free local port and checks the raw ESC/POS
 * bytes it receives. It also checks the messages when no printer is set or the port refuses, and
 * that the tip setting follows what is stored. Settings are saved through the store before each
 * call, and the printing service picks them up when it acts.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Printing;
using Jaldevio.Retail.Core.Sales;
using Jaldevio.Retail.Hardware;

public class HardwareTests
{
    static SaleRecord Sale()
    {
        var cart = new Cart();
        cart.Add(new(Guid.NewGuid(), "Maize flour 2kg", "600300", 7_500, 18, true, false, 20));
        cart.Add(new(Guid.NewGuid(), "Soap bar", null, 2_000, 18, true, false, 50));
        // The two items total 9,500 against 10,000 cash.
        return SaleBuilder.Build(cart, [new(PaymentMethod.Cash, 10_000, null, null)], Guid.NewGuid(),
            DateTimeOffset.UtcNow, Guid.NewGuid(), "Amina", "S1", 1, 0)! with { ReceiptNo = "R000001" };
    }

    static (ISettingsStore, ReceiptPrinting) Printing(TestDb db)
    {
        var store = db.GetRequiredService<ISettingsStore>();
        return (store, new ReceiptPrinting(store, new PrintTransportFactory()));
    }

    /// <summary>
    /// Printer text takes the form tcp:host:port, or is empty for no printer, and the width is 42
    /// columns.
    /// </summary>
    static Task Use(ISettingsStore store, string printer, bool tips = false) =>
        store.SaveAsync(new(new("Corner Shop", tips), new(printer, 42)));

    [Fact]
    public async Task SaleIsPrintedToANetworkPrinter()
    {
        using var db = new TestDb();
        var (store, printing) = Printing(db);
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            await Use(store, $"tcp:127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var copy = new MemoryStream();
                // CopyToAsync ends only when the printer side closes the connection, so the job is
                // complete when this task returns.
                await client.GetStream().CopyToAsync(copy);
                // Latin1 maps each byte to one char, so control codes and text compare exactly as
                // sent.
                return Encoding.Latin1.GetString(copy.ToArray());
            });
            var sale = Sale();

            var result = await printing.PrintSaleAsync(sale, "Till 1", reprint: false);

            Assert.True(result.Ok, result.Message);
            var sent = await received.WaitAsync(TimeSpan.FromSeconds(5));
            // The job starts with ESC @. The business name is centred (ESC a 1) and bold (ESC E
            // 1), and GS V appears for the paper cut.
            Assert.StartsWith("\x1b@", sent);
            // Every laid-out line appears in the bytes sent.
            foreach (var line in await printing.LayoutAsync(sale, "Till 1", copy: false))
                Assert.Contains(line.Text, sent);
            Assert.Contains("\x1b" + "a\x01\x1b" + "E\x01" + "Corner Shop\n", sent);
            Assert.Contains("\x1dV", sent);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task NoPrinterOrARefusingPrinterGivesAMessage()
    {
        using var db = new TestDb();
        var (store, printing) = Printing(db);

        // No printer has been saved yet.
        var none = await printing.PrintSaleAsync(Sale(), "Till 1", reprint: false);

        var closed = new TcpListener(IPAddress.Loopback, 0);
        // Starting and then stopping a listener finds a port with nothing listening, so the
        // connection is refused.
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        await Use(store, $"tcp:127.0.0.1:{port}");
        var refused = await printing.PrintSaleAsync(Sale(), "Till 1", reprint: false);

        Assert.False(none.Ok);
        Assert.Contains("No receipt printer", none.Message);
        Assert.False(refused.Ok);
        Assert.Contains("did not print", refused.Message);
    }

    [Fact]
    public async Task TipsAreOfferedOnlyWhenTheSettingsAllowThem()
    {
        using var db = new TestDb();
        var (store, printing) = Printing(db);

        // Tips are off before any settings are saved.
        Assert.False(await printing.TipsEnabledAsync());
        await Use(store, "", tips: true);
        Assert.True(await printing.TipsEnabledAsync());
        await Use(store, "", tips: false);
        Assert.False(await printing.TipsEnabledAsync());
    }
}
