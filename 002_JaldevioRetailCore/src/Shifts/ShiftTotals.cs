/*
 * Builds a shift's summary from the sales, returns and cash moves passed in. Voided sales are
 * split off first and feed only the void count and void total. Every sales figure, channel taking
 * and tip comes from the kept sales alone. Returns and cash moves are used as given, with no
 * filtering by shift here.
 */
using Jaldevio.Retail.Core.Sales;

namespace Jaldevio.Retail.Core.Shifts;

public sealed record ShiftRecord(string ShiftId, DateTimeOffset OpenedAt, Guid OpenedById, string OpenedByName,
    long OpeningFloatMinor, DateTimeOffset? ClosedAt = null, string? ClosedByName = null, long? CountedMinor = null);

/// <summary>Cash put into the drawer (positive) or taken out of it (negative).</summary>
public sealed record CashMove(string ShiftId, long AmountMinor, string Note, DateTimeOffset At);

public static class ShiftTotals
{
    /// <summary>
    /// Voided sales count only as voids. Each channel takes what was paid in it, less change (cash
    /// only) and less the tip paid in it.
    /// </summary>
    public static ShiftSummary Summarise(ShiftRecord shift, IEnumerable<SaleRecord> sales,
        IEnumerable<ReturnRecord> returns, IEnumerable<CashMove> moves)
    {
        var all = sales.ToList();
        var kept = all.Where(s => !s.IsVoided).ToList();
        var voided = all.Where(s => s.IsVoided).ToList();

        // For each kept sale, this takes the payments in the method, less the tip if it was paid
        // in that method, and less the change for cash. Cash of 20,000 on a 15,000 sale with a
        // 2,000 cash tip and 3,000 change gives 15,000. With a provider filter, the tip is matched
        // on the provider of the sale's last payment.
        long Paid(PaymentMethod method, string? provider = null) => kept.Sum(s =>
            s.Payments.Where(p => p.Method == method && (provider == null || p.Provider == provider)).Sum(p => p.AmountMinor)
            - (s.TipMethod == method && (provider == null || s.Payments[^1].Provider == provider) ? s.TipMinor : 0)
            - (method == PaymentMethod.Cash ? s.ChangeMinor : 0));
        long Tips(PaymentMethod method) => kept.Where(s => s.TipMethod == method).Sum(s => s.TipMinor);
        long Refunds(PaymentMethod method) => returns.Where(r => r.Method == method).Sum(r => r.TotalMinor);

        // Cash moves are split by sign, and the paid-out sum is negated so both figures show as
        // positive amounts.
        return new ShiftSummary(
            kept.Count,
            kept.Sum(s => s.Totals.TotalMinor),
            kept.Sum(s => s.Totals.VatMinor),
            kept.Sum(s => s.Totals.DiscountMinor),
            Paid(PaymentMethod.Cash),
            Paid(PaymentMethod.MobileMoney),
            Paid(PaymentMethod.MobileMoney, "MTN"),
            Paid(PaymentMethod.MobileMoney, "Airtel"),
            Paid(PaymentMethod.MobileMoney, "Other"),
            moves.Where(m => m.AmountMinor > 0).Sum(m => m.AmountMinor),
            -moves.Where(m => m.AmountMinor < 0).Sum(m => m.AmountMinor),
            shift.OpeningFloatMinor,
            returns.Count(),
            returns.Sum(r => r.TotalMinor),
            returns.Sum(r => r.VatMinor),
            Refunds(PaymentMethod.Cash),
            Refunds(PaymentMethod.MobileMoney),
            Tips(PaymentMethod.Cash),
            Tips(PaymentMethod.MobileMoney),
            voided.Count,
            voided.Sum(s => s.Totals.TotalMinor),
            Paid(PaymentMethod.Card),
            Tips(PaymentMethod.Card));
    }
}
