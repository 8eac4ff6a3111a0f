/*
 * Lists the open shift's sales as one text row each. The rows load once, from the constructor
 * without awaiting, so the list fills after the screen appears. Choosing a row switches to the
 * home screen and hands it the sale to open as a copy.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Sales;

namespace Jaldevio.Retail.App.ViewModels;

public sealed record SaleRow(SaleRecord Sale, string Text);

/// <summary>The open shift's sales, newest first; one opens on the till to print again or void.</summary>
public sealed partial class SalesViewModel : ObservableObject
{
    private readonly Navigator _nav;

    [ObservableProperty] private string _message = "";

    public SalesViewModel(IShiftStore shifts, ISaleStore sales, Navigator nav)
    {
        _nav = nav;
        _ = LoadAsync(shifts, sales);
    }

    public ObservableCollection<SaleRow> Sales { get; } = [];

    private async Task LoadAsync(IShiftStore shifts, ISaleStore sales)
    {
        if (await shifts.GetOpenAsync() is not { } shift)
        {
            Message = "No shift is open.";
            return;
        }

        // Each row shows receipt, local time, cashier and total, with VOIDED appended for voided
        // sales.
        foreach (var s in await sales.ListForShiftAsync(shift.ShiftId))
            Sales.Add(new SaleRow(s, $"{s.ReceiptNo}   {s.At.ToLocalTime():HH:mm}   {s.CashierName}   " +
                MoneyText.Format(s.Totals.TotalMinor) + (s.IsVoided ? "   VOIDED" : "")));
        Message = Sales.Count == 0 ? "No sales in this shift yet." : "";
    }

    [RelayCommand]
    private async Task OpenAsync(SaleRow? row)
    {
        if (row is null)
            return;
        // Show returns the home screen instance it made current, so the copy opens on the screen
        // the user now sees.
        var home = _nav.Show<HomeViewModel>();
        await home.OpenCopyAsync(row.Sale);
    }

    [RelayCommand]
    private void Back() => _nav.Show<HomeViewModel>();
}
