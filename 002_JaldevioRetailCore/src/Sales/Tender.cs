/*
 * Validates and tallies the payments for one sale. Check vets each new entry against the total and
 * the entries already taken, Status reports what is still owed or due as change, and Tidy
 * normalises the reference. Cash may exceed what is owed, but mobile money and card may not, so
 * any excess Check lets through is cash and becomes change.
 */
namespace Jaldevio.Retail.Core.Sales;

public enum PaymentMethod { Cash, MobileMoney, Card }

public sealed record PaymentEntry(PaymentMethod Method, long AmountMinor, string? Provider, string? Reference);

public static class MobileProviders
{
    public static IReadOnlyList<string> All { get; } = ["MTN", "Airtel", "Other"];
}

public sealed record TenderStatus(long TotalMinor, long PaidMinor, long RemainingMinor, long ChangeMinor, bool IsComplete);

/// <summary>Taking payment: only cash gives change.</summary>
public static class Tender
{
    public static TenderStatus Status(long totalMinor, IEnumerable<PaymentEntry> payments)
    {
        var paid = payments.Sum(p => p.AmountMinor);
        // A total of 10,000 with 12,000 paid gives remaining 0, change 2,000 and IsComplete true.
        return new TenderStatus(totalMinor, paid, Math.Max(0, totalMinor - paid), Math.Max(0, paid - totalMinor), paid >= totalMinor);
    }

    /// <summary>Why <paramref name="entry"/> cannot be taken, or null.</summary>
    public static string? Check(long totalMinor, IEnumerable<PaymentEntry> existing, PaymentEntry entry)
    {
        if (entry.AmountMinor <= 0)
            return "Type an amount above zero.";
        if (entry.Method == PaymentMethod.Cash)
            return null;
        if (string.IsNullOrWhiteSpace(entry.Reference))
            return entry.Method == PaymentMethod.Card
                ? "Type the approval code from the card slip."
                : "Type the transaction ID from the mobile money message.";
        // Only mobile money is checked against the provider list; a card entry's provider is not
        // looked at.
        if (entry.Method == PaymentMethod.MobileMoney && !MobileProviders.All.Contains(entry.Provider))
            return "Choose the mobile money network.";
        var owed = Status(totalMinor, existing).RemainingMinor;
        return entry.AmountMinor > owed
            ? $"Only {MoneyText.Format(owed)} is still owed. Mobile money and card cannot give change."
            : null;
    }

    public static PaymentEntry Tidy(PaymentEntry entry) =>
        entry with { Reference = entry.Reference?.Trim().ToUpperInvariant() };
}

public static class DiscountPolicy
{
    public const decimal CashierLimitPercent = 10;

    /// <summary>
    /// Exactly 10 percent stays within the cashier's limit; an approval is needed only above it.
    /// </summary>
    public static bool NeedsApproval(decimal percent) => percent > CashierLimitPercent;
}

public static class TipRules
{
    /// <summary>Empty text is no tip. Returns why the text is not a tip, or null.</summary>
    public static string? Check(string text, out long minor)
    {
        minor = 0;
        // Blank text leaves minor at 0 and returns no problem, meaning no tip.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (MoneyText.ParseMinor(text) is not { } amount)
            return "Type the tip as a whole amount, for example 2,000.";
        if (amount < 0)
            return "A tip cannot be below zero.";
        minor = amount;
        return null;
    }

    /// <summary>A percentage of the goods, rounded down to whole hundreds.</summary>
    public static long FromPercent(long goodsMinor, int percent) => goodsMinor * percent / 100 / 100 * 100;
}
