namespace Jaldevio.Retail.Core.Sales;

public sealed record ReturnLine(Guid LineId, Guid ProductId, string Name, decimal Quantity, long AmountMinor, long VatMinor);

/// <summary>Goods brought back against a receipt, and the refund given for them.</summary>
public sealed record ReturnRecord(Guid ReturnId, Guid SaleId, string ReceiptNo, string ShiftId, DateTimeOffset At,
    string ByName, IReadOnlyList<ReturnLine> Lines, PaymentMethod Method, string Reason)
{
    public long TotalMinor => Lines.Sum(l => l.AmountMinor);
    public long VatMinor => Lines.Sum(l => l.VatMinor);
}

public static class ReturnRules
{
    /// <summary>How much of a sold line can still come back after the earlier returns.</summary>
    public static decimal Left(CartLine line, IEnumerable<ReturnRecord> earlier) =>
        line.Quantity - earlier.SelectMany(r => r.Lines).Where(l => l.LineId == line.LineId).Sum(l => l.Quantity);

    /// <summary>
    /// Each line refunds its share of what was paid for it: net x quantity / sold quantity, and its VAT alike.
    /// <paramref name="quantities"/> is keyed by the sale's line id.
    /// </summary>
    public static (ReturnRecord? Refund, string? Problem) Build(SaleRecord sale, IReadOnlyList<ReturnRecord> earlier,
        IReadOnlyDictionary<Guid, decimal> quantities, PaymentMethod method, string reason, Guid returnId,
        string shiftId, string byName, DateTimeOffset at)
    {
        if (sale.IsVoided)
            return (null, $"Receipt {sale.ReceiptNo} was voided: there is nothing to return.");
        var lines = new List<ReturnLine>();
        foreach (var line in sale.Lines)
        {
            var quantity = quantities.GetValueOrDefault(line.LineId);
            if (quantity <= 0)
                continue;
            var left = Left(line, earlier);
            if (quantity > left)
                return (null, $"Only {MoneyText.Quantity(left)} of {line.Name} can still be returned.");
            lines.Add(new ReturnLine(line.LineId, line.ProductId, line.Name, quantity,
                CartLine.Round(line.NetMinor * quantity / line.Quantity), CartLine.Round(line.VatMinor * quantity / line.Quantity)));
        }
        if (lines.Count == 0)
            return (null, "Choose how many of an item are coming back.");
        if (string.IsNullOrWhiteSpace(reason))
            return (null, "Say why the goods are coming back.");
        if (method is not (PaymentMethod.Cash or PaymentMethod.MobileMoney))
            return (null, "Refunds are given in cash or by mobile money.");
        return (new ReturnRecord(returnId, sale.SaleId, sale.ReceiptNo, shiftId, at, byName, lines, method, reason.Trim()), null);
    }
}
