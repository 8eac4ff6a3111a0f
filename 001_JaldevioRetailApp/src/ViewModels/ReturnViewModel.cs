/*
 * Runs the refund sheet. A receipt number finds the sale, each line shows how much can still come
 * back after earlier returns, and typed quantities become a refund through ReturnRules. Saving
 * needs a found sale, a signed-in person and the open shift of the ShiftViewModel given to Bind.
 * After saving, the drawer figures and this shift's refund list reload and ReturnSaved fires.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Sales;

namespace Jaldevio.Retail.App.ViewModels;

/// <summary>
/// One sale line on the sheet: left is the quantity still returnable, and QuantityText holds what
/// the cashier types, where blank means none.
/// </summary>
public sealed class ReturnRow(CartLine line, decimal left)
{
    public Guid LineId => line.LineId;
    public string Text => $"{line.Name}: {MoneyText.Quantity(left)} of {MoneyText.Quantity(line.Quantity)} can come back";
    public string QuantityText { get; set; } = "";
}

public sealed partial class ReturnViewModel(ISaleStore sales, TillSession session, TimeProvider clock) : ObservableObject
{
    private ShiftViewModel? _shift;
    private SaleRecord? _sale;

    [ObservableProperty] private bool _isOpen, _byMobile, _expanded;
    [ObservableProperty] private string _receiptText = "", _saleLine = "", _reason = "", _message = "", _refundsLine = "";

    public event Action? ReturnSaved;
    public ObservableCollection<ReturnRow> Rows { get; } = [];
    public ObservableCollection<string> Refunds { get; } = [];

    public void Bind(ShiftViewModel shift)
    {
        _shift = shift;
        // Reloads the refund list whenever the shift opens or closes, since refunds are listed per
        // shift.
        shift.PropertyChanged += async (_, e) => { if (e.PropertyName == nameof(shift.Current)) await LoadRefundsAsync(); };
    }

    [RelayCommand]
    private void Start()
    {
        _sale = null;
        Rows.Clear();
        // Refunds and RefundsLine are kept, as they belong to the shift rather than to this sheet.
        ReceiptText = SaleLine = Reason = Message = "";
        ByMobile = false;
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel() => IsOpen = false;

    [RelayCommand]
    private async Task FindAsync()
    {
        Rows.Clear();
        // Receipt numbers are matched trimmed and upper-cased, so " r-104 " looks up R-104.
        var receipt = ReceiptText.Trim().ToUpperInvariant();
        _sale = await sales.FindByReceiptAsync(receipt);
        if (_sale is null)
        {
            SaleLine = $"No sale has receipt number {receipt}.";
            return;
        }
        var earlier = await sales.ReturnsForSaleAsync(_sale.SaleId);
        foreach (var line in _sale.Lines)
            Rows.Add(new ReturnRow(line, ReturnRules.Left(line, earlier)));
        SaleLine = $"{_sale.ReceiptNo}, {_sale.At.ToLocalTime():dd MMM HH:mm}, {MoneyText.Format(_sale.Totals.TotalMinor)}";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (_sale is not { } sale || session.Person is not { } person || _shift?.Current is not { } shift)
        {
            Message = "Find the sale first, with a shift open.";
            return;
        }
        var quantities = new Dictionary<Guid, decimal>();
        // Only rows with text count. One unparsable entry stops the whole save, and the invariant
        // culture expects a decimal point, as in 0.5.
        foreach (var row in Rows.Where(r => r.QuantityText.Trim().Length > 0))
        {
            if (!decimal.TryParse(row.QuantityText, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity))
            {
                Message = "Type quantities as numbers, such as 1 or 0.5.";
                return;
            }
            quantities[row.LineId] = quantity;
        }
        try
        {
            // Earlier returns are read again rather than reused from FindAsync, so Build checks
            // the current state. A null refund means it was refused, and problem says why.
            var (refund, problem) = ReturnRules.Build(sale, await sales.ReturnsForSaleAsync(sale.SaleId), quantities,
                ByMobile ? PaymentMethod.MobileMoney : PaymentMethod.Cash, Reason, Guid.NewGuid(), shift.ShiftId,
                person.DisplayName, clock.GetUtcNow());
            if (refund is null)
            {
                Message = problem ?? "";
                return;
            }
            await sales.SaveReturnAsync(refund);
            IsOpen = false;
            // Passing true makes ShiftViewModel recompute the counted difference if its close
            // sheet is open.
            await _shift.RefreshDrawerAsync(true);
            await LoadRefundsAsync();
            ReturnSaved?.Invoke();
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }

    private async Task LoadRefundsAsync()
    {
        // Without an open shift the list empties and the line reads 0 refunds.
        var list = _shift?.Current is { } shift ? await sales.ReturnsForShiftAsync(shift.ShiftId) : [];
        Refunds.Clear();
        foreach (var r in list)
            Refunds.Add($"{r.ReceiptNo} -{MoneyText.Format(r.TotalMinor)} {(r.Method == PaymentMethod.Cash ? "cash" : "mobile")}: {r.Reason}");
        RefundsLine = $"Refunds this shift: {list.Count} ({MoneyText.Format(list.Sum(r => r.TotalMinor))})";
    }
}
