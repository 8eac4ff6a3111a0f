/*
 * Turns a paid cart into an unsaved sale record and holds the rules for voiding one. SaleBuilder
 * builds only when the payments cover goods plus tip, and it leaves the receipt number for the
 * store to assign; VoidRules turns a chosen reason and note into the text to record.
 */
namespace Jaldevio.Retail.Core.Sales;

/// <summary>A completed sale. ReceiptNo is empty until the sale is saved.</summary>
public sealed record SaleRecord(Guid SaleId, string ReceiptNo, string ShiftId, DateTimeOffset At, Guid CashierId,
    string CashierName, IReadOnlyList<CartLine> Lines, IReadOnlyList<PaymentEntry> Payments, CartTotals Totals,
    long TipMinor, PaymentMethod TipMethod, long ChangeMinor, long CatalogueVersion, bool IsVoided = false,
    string? VoidReason = null, bool Printed = false);

public static class SaleBuilder
{
    /// <summary>Null when the cart is empty or the payments do not cover goods and tip.</summary>
    public static SaleRecord? Build(Cart cart, IReadOnlyList<PaymentEntry> payments, Guid saleId, DateTimeOffset at,
        Guid cashierId, string cashierName, string shiftId, long catalogueVersion, long tipMinor)
    {
        var totals = cart.Totals();
        // The tip is added to the amount due, so 10,000 of goods with a 1,000 tip need 11,000 in
        // payments.
        var status = Tender.Status(totals.TotalMinor + tipMinor, payments);
        if (cart.IsEmpty || !status.IsComplete)
            return null;
        var cash = payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.AmountMinor);
        // Min keeps the change given back from ever exceeding the cash tendered; the tip takes the
        // last payment's method, or cash when the list is empty.
        return new SaleRecord(saleId, "", shiftId, at, cashierId, cashierName, cart.Lines.ToList(), payments.ToList(),
            totals, tipMinor, payments.LastOrDefault()?.Method ?? PaymentMethod.Cash, Math.Min(status.ChangeMinor, cash), catalogueVersion);
    }
}

public static class VoidRules
{
    public static IReadOnlyList<string> Reasons { get; } =
        ["Rung up by mistake", "Wrong price or quantity", "Customer did not pay", "Test sale", "Other"];

    /// <summary>The reason to record, or null when none is chosen or "Other" has no note.</summary>
    public static string? Reason(string? chosen, string note)
    {
        note = note.Trim();
        // Reasons[^1] is "Other", so only it needs a note: "Other" with a blank note gives null,
        // while "Test sale" with "till 2" gives "Test sale: till 2".
        if (string.IsNullOrWhiteSpace(chosen) || (chosen == Reasons[^1] && note.Length == 0))
            return null;
        return note.Length == 0 ? chosen : $"{chosen}: {note}";
    }

    public static string? Problem(SaleRecord sale, string? openShiftId) =>
        sale.IsVoided ? $"Receipt {sale.ReceiptNo} is already voided."
        : sale.ShiftId != openShiftId ? $"Receipt {sale.ReceiptNo} is from another shift: only the open shift's sales can be voided. Take it back as a return."
        : null;
}
