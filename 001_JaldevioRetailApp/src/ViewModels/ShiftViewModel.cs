/*
 * Drives the shift bar and its three sheets (open, cash move, close) for the signed-in person.
 * When Current changes, the commands re-check whether they can run. _expected caches the last
 * expected drawer cash, so typing a count shows the difference at once. Every write goes through
 * Run, which checks the session and the amount. LoadAsync subscribes to sync events, and Detach
 * undoes that.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Printing;
using Jaldevio.Retail.Core.Sales;
using Jaldevio.Retail.Core.Shifts;
using Jaldevio.Retail.Sync;

namespace Jaldevio.Retail.App.ViewModels;

// The shift bar's figures and its sheets: open, paid in / out, count and close.
public sealed partial class ShiftViewModel(IShiftStore shifts, ISettingsStore settings, IDeviceStore device,
    ReceiptPrinting printing, IBooksApi books, IDeviceTokenProvider tokens, ITillSyncService sync,
    TillSession session, TimeProvider clock) : ObservableObject
{
    /// <summary>
    /// Expected drawer cash in minor units from the latest summary; it keeps its old value while no
    /// shift is open.
    /// </summary>
    private long _expected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenShift))]
    [NotifyCanExecuteChangedFor(nameof(ShowOpenCommand), nameof(OpenShiftCommand), nameof(ShowMoveCommand),
        nameof(SaveMoveCommand), nameof(ShowCloseCommand), nameof(CloseShiftCommand))]
    private ShiftRecord? _current;

    [ObservableProperty] private string _drawerLine = "", _booksLine = "", _message = "", _openReason = "",
        _floatText = "", _moveAmountText = "", _moveNote = "", _countedText = "", _expectedText = "",
        _differenceText = "", _reportText = "";
    [ObservableProperty] private bool _isOpenSheet, _isMoveSheet, _isCloseSheet, _paidOut;

    public bool HasOpenShift => Current is not null;

    public async Task LoadAsync()
    {
        // Each call adds another handler, so every LoadAsync needs a matching Detach.
        sync.Changed += OnSyncChanged;
        Current = await shifts.GetOpenAsync();
        await RefreshDrawerAsync(false);
        // Not awaited, so loading finishes without the remote check; its result or error lands in
        // BooksLine.
        _ = CheckBooksAsync();
    }

    public void Detach() => sync.Changed -= OnSyncChanged;

    public void PromptOpen(string? reason)
    {
        Show(1);
        OpenReason = reason ?? "";
        FloatText = "";
    }

    public async Task RefreshDrawerAsync(bool adjustOpening)
    {
        if (Current is not { } shift)
        {
            DrawerLine = "No shift is open.";
            BooksLine = "";
            return;
        }
        var summary = await shifts.SummariseAsync(shift.ShiftId);
        _expected = summary.ExpectedCashMinor;
        DrawerLine = $"Shift {shift.ShiftId}, {shift.OpenedByName}: {summary.SaleCount} sales, drawer {MoneyText.Format(_expected)}";
        // Only when asked and the close sheet is showing is the difference recomputed against the
        // new expected figure.
        if (adjustOpening && IsCloseSheet)
            OnCountedTextChanged(CountedText);
    }

    // Books holds voided sales too: they were sent before the void.
    public async Task CheckBooksAsync()
    {
        try
        {
            // Without an open shift or a device token there is nothing to compare, and BooksLine
            // keeps its last text.
            if (Current is not { } shift || await tokens.GetTokenAsync() is not { } token)
                return;
            var summary = await shifts.SummariseAsync(shift.ShiftId);
            // Example: 12 sales and 1 void here make 13. A remote count of 10 gives "10 of 13",
            // while 13 or more says all are held.
            var here = summary.SaleCount + summary.VoidCount;
            var there = await books.GetShiftSalesAsync(token, shift.ShiftId);
            BooksLine = there >= here
                ? $"Jaldevio Books holds all {here} sales of this shift."
                : $"Jaldevio Books holds {there} of this shift's {here} sales; the rest wait to send.";
        }
        catch (Exception ex)
        {
            BooksLine = "Shift not checked with Jaldevio Books: " + ex.Message;
        }
    }

    private void OnSyncChanged(SyncOutcome outcome)
    {
        if (outcome.State == SyncState.Synced)
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(CheckBooksAsync);
    }

    partial void OnCountedTextChanged(string value)
    {
        ExpectedText = MoneyText.Format(_expected);
        // An unparsable count clears the difference. Example: expected 50,000 minor units and
        // counted 48,000 gives "Short by" and the formatted 2,000; equal amounts give Exact.
        DifferenceText = MoneyText.ParseMinor(value) is not { } counted ? ""
            : counted == _expected ? "Exact"
            : (counted < _expected ? "Short by " : "Over by ") + MoneyText.Format(Math.Abs(counted - _expected));
    }

    /// <summary>
    /// 0 hides every sheet, while 1, 2 and 3 show open, move and close. Each switch clears the
    /// message.
    /// </summary>
    private void Show(int sheet)
    {
        IsOpenSheet = sheet == 1;
        IsMoveSheet = sheet == 2;
        IsCloseSheet = sheet == 3;
        Message = "";
    }

    private bool CanOpen => !HasOpenShift;

    [RelayCommand]
    private void Hide() => Show(0);

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private void ShowOpen() => PromptOpen(null);

    [RelayCommand(CanExecute = nameof(HasOpenShift))]
    private void ShowMove()
    {
        Show(2);
        MoveAmountText = MoveNote = "";
    }

    [RelayCommand(CanExecute = nameof(HasOpenShift))]
    private async Task ShowCloseAsync()
    {
        Show(3);
        CountedText = ReportText = "";
        await RefreshDrawerAsync(true);
    }

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private Task OpenShiftAsync() => Run(MoneyText.ParseMinor(FloatText), "Type the cash in the drawer.",
        async (person, amount) =>
        {
            Current = await shifts.OpenAsync(person.UserId, person.DisplayName, amount, clock.GetUtcNow());
            Show(0);
            await RefreshDrawerAsync(false);
        });

    [RelayCommand(CanExecute = nameof(HasOpenShift))]
    private Task SaveMoveAsync() => Run(MoneyText.ParseMinor(MoveAmountText) is > 0 and var a && MoveNote.Trim().Length > 0 ? a : null,
        "Type an amount above zero and a note.", async (person, amount) =>
        {
            // Paid out stores the amount negative, so 2,000 paid out is recorded as -2,000.
            await shifts.AddCashMoveAsync(Current!.ShiftId, PaidOut ? -amount : amount, MoveNote.Trim(), person.UserId, clock.GetUtcNow());
            Show(0);
            await RefreshDrawerAsync(true);
        });

    [RelayCommand(CanExecute = nameof(HasOpenShift))]
    private Task CloseShiftAsync() => Run(MoneyText.ParseMinor(CountedText), "Type the cash counted.",
        async (person, counted) =>
        {
            var closed = await shifts.CloseAsync(Current!.ShiftId, person.UserId, person.DisplayName, counted, clock.GetUtcNow());
            // Current is cleared before the report is built, so the bar shows no shift even if
            // rendering or printing fails.
            Current = null;
            await RefreshDrawerAsync(false);
            var s = await settings.GetAsync();
            var lines = ShiftReport.Render(closed, await shifts.SummariseAsync(closed.ShiftId), counted,
                s.Receipt, s.Printer, (await device.GetAsync())?.TillName ?? "");
            // The report text stays on the sheet whatever the printer does; the print result only
            // sets the message.
            ReportText = string.Join(Environment.NewLine, lines.Select(l => l.Text));
            Message = (await printing.PrintAsync(lines)).Message;
        });

    /// <summary>
    /// Does nothing if nobody is signed in, and a null or negative amount shows the refusal.
    /// Otherwise the job runs and any exception becomes the message. Zero passes, so a float of
    /// zero opens a shift.
    /// </summary>
    private async Task Run(long? amount, string refusal, Func<Core.Staff.CashierRecord, long, Task> job)
    {
        if (session.Person is not { } person)
            return;
        if (amount is not >= 0)
        {
            Message = refusal;
            return;
        }
        try
        {
            await job(person, amount.Value);
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }
}
