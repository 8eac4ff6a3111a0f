/*
 * Lays out a sale as fixed-width text lines and prints them. ReceiptRenderer turns a sale into
 * ReceiptLine values sized to the printer's column count. ReceiptPrinting reads the till settings
 * on every call, so Settings changes take effect on the next print, and hands the lines to a
 * transport made for the chosen printer. Printer failures come back as a PrintResult rather than
 * as exceptions.
 */
using Jaldevio.Retail.Core.Sales;

namespace Jaldevio.Retail.Core.Printing;

public enum LineAlign { Left, Center, Right }

public sealed record ReceiptLine(string Text, LineAlign Align, bool Bold)
{
    public static ReceiptLine Blank { get; } = new("", LineAlign.Left, false);
}

public sealed record ReceiptSettings(string BusinessName, bool TipsEnabled);

/// <summary>Printer is empty when none is chosen: <c>tcp:HOST:PORT</c> or a Windows printer name.</summary>
public sealed record PrinterProfile(string Printer, int Columns);

public static class ReceiptRenderer
{
    /// <summary>Word wrap; a word longer than the width is cut.</summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        var line = "";
        // Runs of spaces collapse, since empty entries are dropped. Example at width 10: "Cashew
        // nuts roasted" gives "Cashew", "nuts" and "roasted", as each joined pair would need 11 or
        // 12 characters.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var rest = word;
            if (line.Length > 0 && line.Length + 1 + rest.Length <= width)
            {
                line += " " + rest;
                continue;
            }
            if (line.Length > 0)
                yield return line;
            // A word longer than the width is cut into full-width pieces, and the remainder starts
            // the next line. At width 4, "abcdefghij" gives "abcd" and "efgh", and "ij" carries
            // on.
            for (; rest.Length > width; rest = rest[width..])
                yield return rest[..width];
            line = rest;
        }
        if (line.Length > 0)
            yield return line;
    }

    /// <summary>The value right-aligned; the label is cut when both do not fit.</summary>
    public static string TwoColumns(string left, string right, int width)
    {
        // Room leaves at least one space before the value. Example at width 20 with an 8-character
        // value: the label is cut to 11 characters and padded to 12.
        var room = Math.Max(0, width - right.Length - 1);
        if (left.Length > room)
            left = left[..room];
        return left.PadRight(width - right.Length) + right;
    }

    public static IReadOnlyList<ReceiptLine> Sale(SaleRecord sale, ReceiptSettings settings, PrinterProfile profile,
        string tillName, bool copy, TimeZoneInfo? zone = null)
    {
        var width = profile.Columns;
        var lines = new List<ReceiptLine>();
        // Centred lines are always bold and wrap at the printer width.
        void Centre(string text) => lines.AddRange(Wrap(text, width).Select(t => new ReceiptLine(t, LineAlign.Center, true)));
        void Figure(string label, string value, bool bold = false) =>
            lines.Add(new ReceiptLine(TwoColumns(label, value, width), LineAlign.Left, bold));
        void Rule() => lines.Add(new ReceiptLine(new string('-', width), LineAlign.Left, false));

        // The header runs: business name, COPY on reprints, then VOIDED with its reason when the
        // sale is voided.
        if (!string.IsNullOrWhiteSpace(settings.BusinessName))
            Centre(settings.BusinessName.Trim());
        if (copy)
            Centre("COPY");
        if (sale.IsVoided)
            Centre("VOIDED" + (string.IsNullOrWhiteSpace(sale.VoidReason) ? "" : ": " + sale.VoidReason));
        lines.Add(ReceiptLine.Blank);
        Figure("Receipt", sale.ReceiptNo);
        // Sale time is shown in the given zone, or in the machine's local zone when none is
        // passed.
        Figure("Time", TimeZoneInfo.ConvertTime(sale.At, zone ?? TimeZoneInfo.Local).ToString("dd MMM yyyy HH:mm"));
        if (!string.IsNullOrWhiteSpace(tillName))
            Figure("Till", tillName);
        Figure("Cashier", sale.CashierName);
        Rule();
        foreach (var line in sale.Lines)
        {
            lines.AddRange(Wrap(line.Name, width).Select(t => new ReceiptLine(t, LineAlign.Left, false)));
            // Each item prints its wrapped name, then quantity times unit price against the gross
            // amount, then a discount line only when there is one.
            Figure($"  {MoneyText.Quantity(line.Quantity)} x {MoneyText.Format(line.UnitPriceMinor)}", MoneyText.Format(line.GrossMinor));
            if (line.DiscountMinor > 0)
                Figure($"  Discount {MoneyText.Quantity(line.DiscountPercent)}%", "-" + MoneyText.Format(line.DiscountMinor));
        }
        Rule();
        var totals = sale.Totals;
        Figure("Subtotal", MoneyText.Format(totals.SubtotalMinor));
        if (totals.DiscountMinor > 0)
            Figure("Discounts", "-" + MoneyText.Format(totals.DiscountMinor));
        // Rounding prints whenever it is not zero and keeps its own sign.
        if (totals.RoundingMinor != 0)
            Figure("Rounding", MoneyText.Format(totals.RoundingMinor));
        Figure("TOTAL", MoneyText.Format(totals.TotalMinor), bold: true);
        Figure("  VAT included", MoneyText.Format(totals.VatMinor));
        Rule();
        foreach (var p in sale.Payments)
            Figure(p.Method switch
            {
                PaymentMethod.Cash => "Cash",
                PaymentMethod.Card => $"Card {p.Reference}",
                _ => $"{p.Provider} Money {p.Reference}",
            }, MoneyText.Format(p.AmountMinor));
        if (sale.TipMinor > 0)
            Figure("Tip", MoneyText.Format(sale.TipMinor));
        // Tip and change lines appear only when above zero.
        if (sale.ChangeMinor > 0)
            Figure("Change", MoneyText.Format(sale.ChangeMinor), bold: true);
        lines.Add(ReceiptLine.Blank);
        return lines;
    }
}

public interface IPrintTransport
{
    Task PrintAsync(IReadOnlyList<ReceiptLine> lines, CancellationToken ct = default);
}

public interface IPrintTransportFactory
{
    IPrintTransport Create(string printer);
}

public interface IPrinterDiscovery
{
    IReadOnlyList<string> List();
}

public sealed record PrintResult(bool Ok, string Message);

/// <summary>Lays out receipts with the till's settings and sends them to the chosen printer.</summary>
public sealed class ReceiptPrinting(ISettingsStore settings, IPrintTransportFactory transports)
{
    public async Task<bool> TipsEnabledAsync() => (await settings.GetAsync()).Receipt.TipsEnabled;

    public async Task<IReadOnlyList<ReceiptLine>> LayoutAsync(SaleRecord sale, string tillName, bool copy)
    {
        var s = await settings.GetAsync();
        return ReceiptRenderer.Sale(sale, s.Receipt, s.Printer, tillName, copy);
    }

    /// <summary>A reprint is laid out as a copy.</summary>
    public async Task<PrintResult> PrintSaleAsync(SaleRecord sale, string tillName, bool reprint) =>
        await PrintAsync(await LayoutAsync(sale, tillName, reprint));

    public async Task<PrintResult> PrintAsync(IReadOnlyList<ReceiptLine> lines)
    {
        // Settings are read again here, so the printer used is the one chosen at print time.
        var printer = (await settings.GetAsync()).Printer.Printer;
        // With no printer chosen, no transport is made and the result says so.
        if (string.IsNullOrWhiteSpace(printer))
            return new PrintResult(false, "No receipt printer is chosen. Choose one in Settings.");
        try
        {
            await transports.Create(printer).PrintAsync(lines);
            return new PrintResult(true, "Printed.");
        }
        catch (Exception ex)
        {
            // Every transport exception becomes a failed result carrying its message, so callers
            // show text rather than catch.
            return new PrintResult(false, $"The printer did not print ({ex.Message}). Check it is on, has paper and is connected, then print again.");
        }
    }
}
