/*
 * Holds the lines of one sale in a list and derives every money figure from them. Each CartLine
 * computes its gross, discount, net and included VAT on demand, and Totals sums those and rounds
 * the amount payable to a coin step. Add, SetQuantity, SetDiscount, Remove and Clear change the
 * list. The three that can refuse return a CartResult with a message for the cashier instead of
 * throwing. Lines are immutable records, so every change replaces the line at its index with a
 * copy made by with.
 */
namespace Jaldevio.Retail.Core.Sales;

public sealed record CartResult(bool Ok, string? Problem)
{
    public static readonly CartResult Done = new(true, null);
    public static CartResult No(string problem) => new(false, problem);
}

public sealed record CartLine(Guid LineId, Guid ProductId, string Name, long UnitPriceMinor, decimal Quantity,
    decimal VatPercent, bool IsWeighed, decimal DiscountPercent = 0, Guid? DiscountApprovedBy = null)
{
    public long GrossMinor => Round(UnitPriceMinor * Quantity);
    public long DiscountMinor => Round(GrossMinor * DiscountPercent / 100m);
    public long NetMinor => GrossMinor - DiscountMinor;
    /// <summary>The VAT inside the net price.</summary>
    public long VatMinor => Round(NetMinor * VatPercent / (100m + VatPercent));

    internal static long Round(decimal value) => (long)Math.Round(value, MidpointRounding.AwayFromZero);
}

/// <summary>The total is rounded to the nearest 50, the smallest coin; RoundingMinor is that step.</summary>
public sealed record CartTotals(long SubtotalMinor, long DiscountMinor, long VatMinor, long RoundingMinor,
    long TotalMinor, int LineCount, decimal ItemQuantity);

/// <summary>The goods of the sale being rung up.</summary>
public sealed class Cart
{
    private const long SmallestCoin = 50;
    private readonly List<CartLine> _lines = [];

    public IReadOnlyList<CartLine> Lines => _lines;
    public bool IsEmpty => _lines.Count == 0;

    public CartTotals Totals()
    {
        var subtotal = _lines.Sum(l => l.GrossMinor);
        var discount = _lines.Sum(l => l.DiscountMinor);
        // Rounds the amount after discount to the nearest 50, halves going up: 12,345 gives 12,350
        // and RoundingMinor +5, while 12,320 gives 12,300 and -20.
        var total = CartLine.Round((subtotal - discount) / (decimal)SmallestCoin) * SmallestCoin;
        return new CartTotals(subtotal, discount, _lines.Sum(l => l.VatMinor), total - (subtotal - discount),
            total, _lines.Count, _lines.Sum(l => l.Quantity));
    }

    public CartResult Add(CatalogueEntry entry)
    {
        if (!entry.IsActive)
            return CartResult.No($"{entry.Name} is no longer sold.");
        if (entry.PriceMinor <= 0)
            return CartResult.No($"{entry.Name} has no price yet. Ask the office to set one.");
        // Weighed lines are never merged: each weighing gets a new line with quantity 1. A counted
        // product adds 1 to its existing line, and that line keeps its discount.
        var index = _lines.FindIndex(l => l.ProductId == entry.ProductId && !l.IsWeighed);
        if (!entry.IsWeighed && index >= 0)
            _lines[index] = _lines[index] with { Quantity = _lines[index].Quantity + 1 };
        else
            _lines.Add(new CartLine(Guid.NewGuid(), entry.ProductId, entry.Name, entry.PriceMinor, 1, entry.VatPercent, entry.IsWeighed));
        return CartResult.Done;
    }

    public CartResult SetQuantity(Guid lineId, decimal quantity)
    {
        var index = _lines.FindIndex(l => l.LineId == lineId);
        if (index < 0)
            return CartResult.No("That line is no longer in the sale.");
        if (quantity <= 0)
            return CartResult.No("The quantity must be above 0. To take the item off, use Remove.");
        // Counted goods take whole quantities only, so 2.5 is refused here but 2.0 passes.
        if (!_lines[index].IsWeighed && quantity != decimal.Truncate(quantity))
            return CartResult.No($"{_lines[index].Name} is sold whole: type a whole number.");
        _lines[index] = _lines[index] with { Quantity = quantity };
        return CartResult.Done;
    }

    public void Remove(Guid lineId) => _lines.RemoveAll(l => l.LineId == lineId);

    public void Clear() => _lines.Clear();

    public CartResult SetDiscount(Guid lineId, decimal percent, Guid? approvedBy)
    {
        var index = _lines.FindIndex(l => l.LineId == lineId);
        if (index < 0)
            return CartResult.No("That line is no longer in the sale.");
        if (percent is < 0 or > 100)
            return CartResult.No("A discount is from 0 to 100 percent.");
        _lines[index] = _lines[index] with { DiscountPercent = percent, DiscountApprovedBy = approvedBy };
        return CartResult.Done;
    }
}
