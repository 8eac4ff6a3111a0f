using System.Globalization;

namespace Jaldevio.Retail.Core.Sales;

/// <summary>A product as the till sells it. Prices include VAT.</summary>
public sealed record CatalogueEntry(Guid ProductId, string Name, string? Barcode, long PriceMinor,
    decimal VatPercent, bool IsActive, bool IsWeighed, decimal Stock);

/// <summary>Money in minor units (Uganda shillings have no decimals) as the till shows it.</summary>
public static class MoneyText
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Format(long minor) => minor.ToString("N0", Inv);

    public static string Plain(long minor) => minor.ToString(Inv);

    public static string Quantity(decimal quantity) => quantity.ToString("0.###", Inv);

    /// <summary>A whole amount, with or without thousands separators; null for anything else.</summary>
    public static long? ParseMinor(string? text) =>
        long.TryParse(text?.Trim().Replace(",", ""), NumberStyles.AllowLeadingSign, Inv, out var minor) ? minor : null;
}
