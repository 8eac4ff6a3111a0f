/*
 * Holds the window's current screen, the sale stages and the rows the till screens show, each
 * formatting its data as text through MoneyText. A cart row never changes its line: it keeps what
 * was typed and reports each new quantity, with the line id, to a callback. The PIN pad model adds
 * single digits up to eight and refreshes its dot mask on every change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Retail.Core.Sales;

namespace Jaldevio.Retail.App.ViewModels;

/// <summary>The window's screen; the Navigator sets it and App.xaml's templates draw it.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private object? _current;
}

public enum SellStage { Selling, Discount, Paying, Done, Void }

public sealed record ProductRow(CatalogueEntry Entry)
{
    public string Name => Entry.Name;
    public string PriceText => MoneyText.Format(Entry.PriceMinor);
    public string StockText => MoneyText.Quantity(Entry.Stock) + " in stock";
    public static ProductRow From(CatalogueEntry entry) => new(entry);
}

/// <summary>A cart line as shown. The rows are rebuilt after every change, so a typed quantity is only reported.</summary>
public sealed class CartRow(CartLine line, Action<Guid, string> quantityEdited)
{
    /// <summary>
    /// Starts as the line's quantity as text; after that it holds whatever was typed, even text
    /// that is not a number.
    /// </summary>
    private string _quantityText = MoneyText.Quantity(line.Quantity);

    public Guid LineId => line.LineId;
    public string Name => line.Name;
    public string PriceText => MoneyText.Format(line.UnitPriceMinor);
    public string TotalText => MoneyText.Format(line.NetMinor);
    public string DiscountText => line.DiscountPercent > 0
        ? $"-{MoneyText.Quantity(line.DiscountPercent)}% (-{MoneyText.Format(line.DiscountMinor)})" : "";

    public string QuantityText
    {
        get => _quantityText;
        set
        {
            // Equal text is ignored, so setting the same value again reports no edit.
            if (value == _quantityText)
                return;
            _quantityText = value;
            quantityEdited(line.LineId, value);
        }
    }
}

public sealed record PaymentRow(int Index, string What, string Amount);

/// <summary>A PIN typed on the pad: digits only, at most 8.</summary>
public sealed partial class PinEntry : ObservableObject
{
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Masked))] private string _digits = "";

    public string Masked => new('•', Digits.Length);

    [RelayCommand]
    private void Press(string? digit)
    {
        // The list pattern matches a string of exactly one character, so null, empty and longer
        // input are dropped, as is a ninth digit.
        if (Digits.Length < 8 && digit is [>= '0' and <= '9'])
            Digits += digit;
    }

    [RelayCommand]
    private void Back()
    {
        if (Digits.Length > 0)
            Digits = Digits[..^1];
    }

    public void Clear() => Digits = "";
}
