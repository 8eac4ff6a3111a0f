/*
 * Holds one shift's totals in minor currency units and derives expected drawer cash, total tips,
 * net takings and net sales from them; Render turns a shift record plus such a summary into
 * printable lines sized to the printer's column count. Render fills one list through local
 * helpers, so the output order is simply the order of calls: header, sales, takings by channel,
 * drawer reconciliation, then an optional counted-versus-expected line. Zero-valued optional
 * figures are mostly left off the read-out.
 */
using Jaldevio.Retail.Core.Printing;
using Jaldevio.Retail.Core.Sales;

namespace Jaldevio.Retail.Core.Shifts;

/// <summary>
/// What was taken this shift: sales, tips, returns, voids and the cash drawer position.
/// </summary>
/// <remarks>
/// The drawer maths the manager checks is
/// <c>opening float + cash received + tips in cash - cash refunded + paid in - paid out = counted</c>.
/// Tips are reported on their own because some businesses keep them and some hand them to staff.
/// </remarks>
public sealed record ShiftSummary(
    int SaleCount,
    long GrossMinor,
    long VatMinor,
    long DiscountMinor,
    long CashTakingsMinor,
    long MobileTakingsMinor,
    long MtnMinor,
    long AirtelMinor,
    long OtherMobileMinor,
    long PaidInMinor,
    long PaidOutMinor,
    long OpeningFloatMinor,
    int ReturnCount = 0,
    long ReturnsMinor = 0,
    long ReturnsVatMinor = 0,
    long CashRefundsMinor = 0,
    long MobileRefundsMinor = 0,
    long TipCashMinor = 0,
    long TipMobileMinor = 0,
    int VoidCount = 0,
    long VoidValueMinor = 0,
    long CardTakingsMinor = 0,
    long TipCardMinor = 0)
{
    /// <summary>What the drawer should hold: the float, what was received in cash, tips left in
    /// cash, minus what was refunded in cash and minus anything paid out of it.</summary>
    public long ExpectedCashMinor =>
        OpeningFloatMinor + CashTakingsMinor + TipCashMinor - CashRefundsMinor + PaidInMinor - PaidOutMinor;

    /// <summary>
    /// Adds the three tip channels; Render prints the tips block only when this sum is above zero.
    /// </summary>
    public long TipsMinor => TipCashMinor + TipMobileMinor + TipCardMinor;

    /// <summary>Money received this shift, net of refunds given to customers.</summary>
    public long TakingsMinor => CashTakingsMinor + MobileTakingsMinor + CardTakingsMinor
                                - CashRefundsMinor - MobileRefundsMinor;

    /// <summary>
    /// Only returns are taken off; voids are not subtracted here. For example, gross 50,000 with
    /// returns of 5,000 gives 45,000.
    /// </summary>
    public long NetSalesMinor => GrossMinor - ReturnsMinor;
}

/// <summary>
/// Builds the shift read-out: what was taken, in which channel, and what the drawer should be
/// holding. One pure builder that returns the lines.
/// </summary>
public static class ShiftReport
{
    /// <summary>
    /// A null counted amount leaves out the counted and difference lines; a null zone formats times
    /// in the machine's local zone.
    /// </summary>
    public static IReadOnlyList<ReceiptLine> Render(
        ShiftRecord shift,
        ShiftSummary summary,
        long? counted,
        ReceiptSettings settings,
        PrinterProfile profile,
        string tillName,
        TimeZoneInfo? zone = null)
    {
        // The printer's column count drives wrapping, the two-column label/value layout and the
        // length of every rule line.
        var width = profile.Columns;
        var lines = new List<ReceiptLine>();

        // Long headings become as many centred lines as Wrap returns, all with the same boldness.
        void Heading(string text, bool bold = true)
        {
            foreach (var wrapped in ReceiptRenderer.Wrap(text, width))
            {
                lines.Add(new ReceiptLine(wrapped, LineAlign.Center, bold));
            }
        }

        void Figure(string label, string value, bool bold = false)
        {
            lines.Add(new ReceiptLine(ReceiptRenderer.TwoColumns(label, value, width), LineAlign.Left, bold));
        }

        void Rule()
        {
            lines.Add(new ReceiptLine(new string('-', width), LineAlign.Left, false));
        }

        // Converts to the chosen zone before formatting; with no format provider, month names
        // follow the current culture.
        string When(DateTimeOffset at) =>
            TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).ToString("dd MMM yyyy HH:mm");

        // The business name is printed trimmed, and only when it has visible text.
        if (!string.IsNullOrWhiteSpace(settings.BusinessName))
        {
            Heading(settings.BusinessName.Trim());
        }
        Heading("SHIFT REPORT");
        lines.Add(ReceiptLine.Blank);

        // The shift ID, opening time and opener are printed unconditionally; the till line is
        // skipped for a blank till name.
        Figure("Shift", shift.ShiftId);
        if (!string.IsNullOrWhiteSpace(tillName))
        {
            Figure("Till", tillName);
        }
        Figure("Opened", When(shift.OpenedAt));
        Figure("By", shift.OpenedByName);
        // The closing time and closer appear only for a shift that has closed; the closer's name
        // is still optional.
        if (shift.ClosedAt is { } closedAt)
        {
            Figure("Closed", When(closedAt));
            if (!string.IsNullOrWhiteSpace(shift.ClosedByName))
            {
                Figure("By", shift.ClosedByName);
            }
        }

        Rule();
        Figure("Sales", summary.SaleCount.ToString());
        Figure("Total sales", MoneyText.Format(summary.GrossMinor), bold: true);
        if (summary.DiscountMinor > 0)
        {
            Figure("  of which discounts", MoneyText.Format(summary.DiscountMinor));
        }
        Figure("  VAT included", MoneyText.Format(summary.VatMinor));
        // For example, VAT 9,000 with 900 of VAT in returns prints Net VAT 8,100; those VAT lines
        // appear when either figure is positive.
        if (summary.ReturnCount > 0)
        {
            Figure("Returns", summary.ReturnCount.ToString());
            Figure("Refunded", "-" + MoneyText.Format(summary.ReturnsMinor), bold: true);
            Figure("Net sales", MoneyText.Format(summary.NetSalesMinor), bold: true);
            if (summary.VatMinor > 0 || summary.ReturnsVatMinor > 0)
            {
                Figure("  VAT in returns", "-" + MoneyText.Format(summary.ReturnsVatMinor));
                Figure("  Net VAT", MoneyText.Format(summary.VatMinor - summary.ReturnsVatMinor), bold: true);
            }
        }
        // Voids are shown as a count and value for information only and do not change any total on
        // the report.
        if (summary.VoidCount > 0)
        {
            Figure("Voided sales", $"{summary.VoidCount}  ({MoneyText.Format(summary.VoidValueMinor)})");
        }

        Rule();
        // Cash and mobile money always print, even at zero; the card line and the per-network
        // sub-lines print only when positive.
        Figure("Cash taken", MoneyText.Format(summary.CashTakingsMinor));
        Figure("Mobile money", MoneyText.Format(summary.MobileTakingsMinor));
        if (summary.MobileRefundsMinor > 0)
        {
            Figure("  Refunded by mobile", "-" + MoneyText.Format(summary.MobileRefundsMinor));
        }
        if (summary.MtnMinor > 0)
        {
            Figure("  MTN", MoneyText.Format(summary.MtnMinor));
        }
        if (summary.AirtelMinor > 0)
        {
            Figure("  Airtel", MoneyText.Format(summary.AirtelMinor));
        }
        if (summary.OtherMobileMinor > 0)
        {
            Figure("  Other", MoneyText.Format(summary.OtherMobileMinor));
        }
        if (summary.CardTakingsMinor > 0)
        {
            Figure("Card", MoneyText.Format(summary.CardTakingsMinor));
        }
        // Tips are kept apart from sales, so they never appear in the total sales figure above.
        if (summary.TipsMinor > 0)
        {
            Figure("Tips (not sales)", MoneyText.Format(summary.TipsMinor));
            if (summary.TipCashMinor > 0)
            {
                Figure("  in cash", MoneyText.Format(summary.TipCashMinor));
            }
            if (summary.TipMobileMinor > 0)
            {
                Figure("  by mobile money", MoneyText.Format(summary.TipMobileMinor));
            }
            if (summary.TipCardMinor > 0)
            {
                Figure("  by card", MoneyText.Format(summary.TipCardMinor));
            }
        }

        // These lines spell out each term of ExpectedCashMinor, skipping terms that are zero, so
        // the printed sum matches the expected figure.
        Rule();
        Figure("Opening float", MoneyText.Format(summary.OpeningFloatMinor));
        Figure("+ Cash taken", MoneyText.Format(summary.CashTakingsMinor));
        if (summary.TipCashMinor > 0)
        {
            Figure("+ Tips in cash", MoneyText.Format(summary.TipCashMinor));
        }
        if (summary.CashRefundsMinor > 0)
        {
            Figure("- Cash refunded", MoneyText.Format(summary.CashRefundsMinor));
        }
        if (summary.PaidInMinor > 0)
        {
            Figure("+ Paid in", MoneyText.Format(summary.PaidInMinor));
        }
        if (summary.PaidOutMinor > 0)
        {
            Figure("- Paid out", MoneyText.Format(summary.PaidOutMinor));
        }
        Figure("Cash expected", MoneyText.Format(summary.ExpectedCashMinor), bold: true);
        if (counted is { } c)
        {
            Figure("Cash counted", MoneyText.Format(c), bold: true);
            // Counted minus expected: with 120,000 expected and 118,500 counted, difference is
            // -1,500, labelled SHORT and printed as 1,500. A zero difference is labelled
            // Difference and not bold.
            var difference = c - summary.ExpectedCashMinor;
            Figure(
                difference == 0 ? "Difference" : (difference < 0 ? "SHORT" : "OVER"),
                MoneyText.Format(Math.Abs(difference)),
                bold: difference != 0);
        }

        // A trailing blank line ends the read-out.
        lines.Add(ReceiptLine.Blank);
        return lines;
    }
}
