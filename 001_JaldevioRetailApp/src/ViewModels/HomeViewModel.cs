using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Shifts;
using Jaldevio.Retail.Core.Printing;
using Jaldevio.Retail.Core.Sales;
using Jaldevio.Retail.Core.Staff;
using Jaldevio.Retail.Sync;
using Jaldevio.Retail.Core.Hardening;
using Jaldevio.Retail.App.Services;

namespace Jaldevio.Retail.App.ViewModels;

/// <summary>
/// The sell window. One screen, with the till, the cart, the product search and payment
/// on it together so the shopkeeper never switches windows mid-sale.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject
{
    // How many products the list brings back at a time. The list is filled a page at a
    // time as the cashier scrolls: the first page arrives fast and the rest behind it.
    private const int PageSize = 60;

    private readonly ICatalogueStore _catalogue;
    private readonly ICashierStore _people;
    private readonly ISaleStore _sales;
    private readonly ISyncStateStore _state;
    private readonly IDeviceStore _device;
    private readonly ReceiptPrinting _printing;
    private readonly SignInService _signIn;
    private readonly ITillSyncService _sync;
    private readonly SyncLoop _loop;
    private readonly TillSession _session;
    private readonly Navigator _nav;
    private readonly TimeProvider _clock;
    private readonly IAuditLog _audit;
    private readonly UpdateCheckService _updates;
    /// <summary>
    /// The health check is repeated every two minutes, while this page is open, through the timer
    /// below.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _healthTimer = new()
    {
        Interval = TimeSpan.FromMinutes(2),
    };
    private readonly TillHealthService _health;
    private readonly Cart _cart = new();
    private readonly List<PaymentEntry> _payments = [];
    private Guid _discountLine;
    private SaleRecord? _current;
    private string _tillName = "";

    [ObservableProperty] private bool _hasHealth;
    [ObservableProperty] private bool _healthIsProblem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelling), nameof(IsDiscount), nameof(IsPaying), nameof(IsDone), nameof(IsVoid), nameof(IsOverlay))]
    private SellStage _stage;

    [ObservableProperty] private bool _hasVat;
    [ObservableProperty] private bool _hasItems;
    [ObservableProperty] private bool _hasDiscounts;
    [ObservableProperty] private bool _hasRounding;

    [ObservableProperty] private bool _needsApproval;
    [ObservableProperty] private CashierRecord? _selectedApprover;

    [ObservableProperty] private bool _showChange;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CompleteCommand))] private bool _canComplete;
    [ObservableProperty] private bool _showTip;
    [ObservableProperty] private bool _hasTip;


    private long _tip;
    private bool _tipInvalid;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CompleteCommand))] private bool _busy;
    [ObservableProperty] private bool _showChangeDue;
    [ObservableProperty] private bool _canVoid;
    [ObservableProperty] private bool _printFailed;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsFresh))] private bool _isCopy;

    [ObservableProperty] private bool _hasUpdate;
    [ObservableProperty] private bool _updateRequired;
    [ObservableProperty] private bool _canDownloadUpdate;
    private string? _updateUrl;

    private CancellationTokenSource? _searchCts;
    private Task _searchTask = Task.CompletedTask;
    private int _matchTotal;
    [ObservableProperty] private bool _noResults;
    [ObservableProperty] private bool _loadingMore;
    [ObservableProperty] private string? _selectedVoidReason;
    [ObservableProperty] private bool _syncBusy;
    [ObservableProperty] private BooksLink _booksLink;

    public HomeViewModel(ICatalogueStore catalogue, ICashierStore people, ISaleStore sales,
        ISyncStateStore state, IDeviceStore device, ReceiptPrinting printing, SignInService signIn,
        ITillSyncService sync, SyncLoop loop, TillSession session, Navigator nav,
        TimeProvider clock, ShiftViewModel shift, ReturnViewModel returns,
        TillHealthService health, IAuditLog audit, UpdateCheckService updates)
    {
        _health = health;
        _audit = audit;
        _updates = updates;
        Shift = shift;
        Returns = returns;
        returns.Bind(shift);
        // A saved refund may change what the product list shows: search again while selling.
        returns.ReturnSaved += () => System.Windows.Application.Current?.Dispatcher.InvokeAsync(
            async () => { if (IsSelling) await SearchAsync(); });
        _catalogue = catalogue;
        _people = people;
        _sales = sales;
        _state = state;
        _device = device;
        _printing = printing;
        _signIn = signIn;
        _sync = sync;
        _loop = loop;
        _session = session;
        _nav = nav;
        _clock = clock;

        Who = $"{session.Person?.DisplayName} ({TillRoles.Label(session.Role)})";
        IsManager = TillRoles.CanManageStaffPins(session.Role);
        SyncLine = sync.Latest.Message;
        ShowLink(BooksLinkRules.From(sync.Latest.State));
        sync.Changed += OnSyncChanged;
        updates.Changed += OnUpdateChanged;
        ShowUpdate(updates.Latest);
        updates.Start();

        _healthTimer.Tick += async (_, _) => await RefreshHealthAsync();
        _healthTimer.Start();
        _ = LoadAsync();
    }

    public IReadOnlyList<string> Providers => MobileProviders.All;
    public string Who { get; }
    public bool IsManager { get; }
    public ObservableCollection<ProductRow> Results { get; } = [];
    public ObservableCollection<CartRow> Rows { get; } = [];
    public ObservableCollection<PaymentRow> PaymentRows { get; } = [];
    public ObservableCollection<CashierRecord> Approvers { get; } = [];
    public PinEntry Pin { get; } = new();
    public ShiftViewModel Shift { get; }

    /// <summary>The last shift's refunds, expandable from the shift bar.</summary>
    public ReturnViewModel Returns { get; }

    /// <summary>The notes a customer most often hands over, as one-tap buttons.</summary>
    public IReadOnlyList<string> Notes { get; } = ["5,000", "10,000", "20,000", "50,000"];

    /// <summary>The odd percentages people actually type, as one-tap chips in the dialog.</summary>
    public IReadOnlyList<string> Presets { get; } = ["5", "10", "15", "20", "30", "50"];

    /// <summary>Asks the page to put the cursor back in the product box.</summary>
    public event Action? FocusSearchRequested;

    // Exactly one of these is true: the page shows one at a time.
    public bool IsSelling => Stage == SellStage.Selling;
    public bool IsDiscount => Stage == SellStage.Discount;
    public bool IsPaying => Stage == SellStage.Paying;
    public bool IsDone => Stage == SellStage.Done;
    public bool IsVoid => Stage == SellStage.Void;

    public bool IsOverlay => Stage != SellStage.Selling;

    private bool CanCompleteNow => CanComplete && !Busy;

    [ObservableProperty] private string _tillLine = "";
    [ObservableProperty] private string _syncLine = "";
    [ObservableProperty] private string _productsLine = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private string _healthText = "";

    partial void OnSearchTextChanged(string value)
        => _searchTask = SearchAfterPauseAsync();

    [ObservableProperty] private string _totalText = "0";
    [ObservableProperty] private string _subtotalText = "";
    [ObservableProperty] private string _discountsText = "";
    [ObservableProperty] private string _vatText = "";
    [ObservableProperty] private string _netText = "";
    [ObservableProperty] private string _roundingText = "";
    [ObservableProperty] private string _countText = "No items yet";

    // --- Discount dialog ---
    [ObservableProperty] private string _discountLineName = "";
    [ObservableProperty] private string _discountPercentText = "";
    [ObservableProperty] private string _discountMessage = "";

    partial void OnDiscountPercentTextChanged(string value)
        => NeedsApproval = decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Number,
               Inv, out var p) && DiscountPolicy.NeedsApproval(p);

    // --- Payment dialog ---
    [ObservableProperty] private string _payTotalText = "";
    [ObservableProperty] private string _paidText = "";
    [ObservableProperty] private string _remainingText = "";
    [ObservableProperty] private string _changeText = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCash), nameof(IsMobile), nameof(IsCard), nameof(NeedsReference), nameof(ReferenceLabel))]
    private string _payMethod = "cash";

    public bool IsCash => PayMethod == "cash";
    public bool IsMobile => PayMethod == "mobile";
    public bool IsCard => PayMethod == "card";
    public bool NeedsReference => !IsCash;
    public string ReferenceLabel => IsCard ? "Approval code from the card slip" : "Transaction ID from the message";

    [ObservableProperty] private string _payAmountText = "";
    [ObservableProperty] private string _payReference = "";
    [ObservableProperty] private string _mobileProvider = "MTN";
    [ObservableProperty] private string _payMessage = "";

    [ObservableProperty] private string _tipText = "";

    partial void OnTipTextChanged(string value)
    {
        var message = TipRules.Check(value, out var minor);
        _tipInvalid = message is not null;
        TipMessage = message ?? "";
        // An invalid tip counts as zero, so the totals shown never include an amount that failed
        // the check.
        _tip = message is null ? minor : 0;
        if (Stage == SellStage.Paying)
            RefreshPay();
    }

    [ObservableProperty] private string _tipMessage = "";
    [ObservableProperty] private string _tipLineText = "";

    // --- Done ---

    [ObservableProperty] private string _doneTitle = "";
    [ObservableProperty] private string _receiptPreview = "";
    [ObservableProperty] private string _changeDueText = "";
    [ObservableProperty] private string _printStatus = "";
    public bool IsFresh => !IsCopy;

    [ObservableProperty] private string _updateText = "";

    private void RefreshCart()
    {
        Rows.Clear();
        foreach (var line in _cart.Lines)
            Rows.Add(new CartRow(line, OnQuantityEdited));

        var totals = _cart.Totals();
        HasItems = !_cart.IsEmpty;
        TotalText = MoneyText.Format(totals.TotalMinor);
        SubtotalText = MoneyText.Format(totals.SubtotalMinor);
        HasDiscounts = totals.DiscountMinor > 0;
        DiscountsText = "-" + MoneyText.Format(totals.DiscountMinor);
        HasRounding = totals.RoundingMinor != 0;
        // The sign is written separately and the amount is formatted as an absolute value, so
        // rounding down shows as a minus amount. For example, -30 minor units is shown as "-"
        // followed by 30 formatted.
        RoundingText = (totals.RoundingMinor < 0 ? "-" : "") + MoneyText.Format(Math.Abs(totals.RoundingMinor));
        VatText = MoneyText.Format(totals.VatMinor);
        HasVat = totals.VatMinor > 0;
        // The net figure is the subtotal minus discounts minus VAT, which means the subtotal is
        // treated as including VAT.
        NetText = MoneyText.Format(totals.SubtotalMinor - totals.DiscountMinor - totals.VatMinor);
        CountText = _cart.IsEmpty
            ? "No items yet"
            // A weighed item adds kilograms or litres, so the item figure is a sum of quantities.
            : $"{totals.LineCount} line{(totals.LineCount == 1 ? "" : "s")}, " +
              $"{MoneyText.Quantity(totals.ItemQuantity)} item{(totals.ItemQuantity == 1m ? "" : "s")}";

        // The cart change affects HasItems, which is the CanExecute for Pay, so the command is
        // told to check again.
        PayCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The cashier typed a number into a cart line's quantity box.</summary>
    private void OnQuantityEdited(Guid lineId, string text)
    {
        // The edit is handled through the dispatcher, so the cart rows are rebuilt after the text
        // box's own update has finished, not in the middle of it.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            if (!decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.Number, Inv, out var entered))
            {
                Notice = "Type the quantity as a number, for example 2 or 1.5.";
                // After a bad entry the rows are rebuilt from the cart, so the box goes back to
                // the quantity the cart actually holds.
                RefreshCart();
                return;
            }

            var result = _cart.SetQuantity(lineId, entered);
            Notice = result.Ok ? "" : result.Problem ?? "";
            RefreshCart();
        });
    }

    [RelayCommand]
    private void Increase(Guid lineId) => Step(lineId, 1);

    [RelayCommand]
    private void Decrease(Guid lineId) => Step(lineId, -1);

    private void Step(Guid lineId, int by)
    {
        var line = _cart.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line is null)
            return;

        // Stepping down from 1 asks the cart for 0. Whether that is refused or removes the line is
        // up to SetQuantity, and any problem it reports is shown.
        var result = _cart.SetQuantity(lineId, line.Quantity + by);
        Notice = result.Problem ?? "";
        RefreshCart();
    }

    [RelayCommand]
    private void RemoveLine(Guid lineId)
    {
        _cart.Remove(lineId);
        Notice = "";
        RefreshCart();
    }

    [RelayCommand]
    private void ClearSale()
    {
        _cart.Clear();
        Notice = "";
        RefreshCart();
        FocusSearchRequested?.Invoke();
    }

    // --- Actions ---

    [RelayCommand]
    private async Task OpenDiscountAsync(Guid lineId)
    {
        var line = _cart.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line is null)
            return;

        _discountLine = lineId;
        DiscountLineName = line.Name;
        DiscountMessage = "";
        Pin.Clear();
        DiscountPercentText = line.DiscountPercent > 0 ? line.DiscountPercent.ToString("0.##", Inv) : "";

        Approvers.Clear();
        // ConfigureAwait(true) keeps the code after the await on the UI thread, which Approvers,
        // as a bound collection, requires.
        foreach (var person in await _people.ListAsync().ConfigureAwait(true))
            if (TillRoles.CanApproveOverrides(TillRoles.Parse(person.Role)) && person.HasPin)
                Approvers.Add(person);

        // Whoever is selling is the obvious approver when they are a manager.
        SelectedApprover = Approvers.FirstOrDefault(a => a.UserId == _session.Person?.UserId)
                           ?? Approvers.FirstOrDefault();

        Stage = SellStage.Discount;
    }

    [RelayCommand]
    private void UsePreset(string? percent)
    {
        if (percent is null)
            return;

        DiscountPercentText = percent;
    }

    [RelayCommand]
    private async Task ApplyDiscountAsync()
    {
        if (!decimal.TryParse(DiscountPercentText.Trim(), System.Globalization.NumberStyles.Number, Inv, out var percent))
        {
            DiscountMessage = "Type the discount as a percentage, for example 10.";
            return;
        }

        Guid? approver = null;
        // Only percentages above the policy limit need an approver. Below the limit, the approver
        // stays null and the discount is applied in the cashier's own name.
        if (DiscountPolicy.NeedsApproval(percent))
        {
            if (SelectedApprover is null)
            {
                DiscountMessage = "Choose who is approving.";
                return;
            }

            if (Pin.Digits.Length == 0)
            {
                DiscountMessage = $"{SelectedApprover.DisplayName} must type their PIN.";
                return;
            }

            var result = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
            // The PIN is cleared right after the check, so a failed attempt cannot be sent again
            // by tapping Apply a second time.
            Pin.Clear();
            if (result.Status != SignInStatus.Accepted)
            {
                DiscountMessage = result.Status switch
                {
                    SignInStatus.WrongPin => $"Wrong PIN. {result.TriesLeft} tries left.",
                    SignInStatus.TemporarilyLocked => $"Locked for {Math.Ceiling(result.LockedFor?.TotalMinutes ?? 1)} minute(s) after too many wrong PINs.",
                    SignInStatus.NotAllowed => "Only a supervisor or manager can approve a discount.",
                    _ => "That approval was not accepted.",
                };
                return;
            }

            approver = SelectedApprover.UserId;
        }

        // The cart may still refuse the discount, for example because of its own limits. When it
        // does, the dialog stays open and shows the reason.
        var applied = _cart.SetDiscount(_discountLine, percent, approver);
        if (!applied.Ok)
        {
            DiscountMessage = applied.Problem ?? "";
            return;
        }

        RefreshCart();
        Stage = SellStage.Selling;
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(HasItems))]
    private async Task PayAsync()
    {
        // Payment is checked against the shift at this point and checked again in CompleteAsync,
        // because the shift may close while the payment dialog is open.
        if (!Shift.HasOpenShift)
        {
            // Raise the open-shift sheet rather than only a status line, and say why now:
            // the cashier reaches payment by choice, so the prompt at that moment is understood.
            Shift.PromptOpen("No shift is open, so payment cannot be taken. " +
                             "Open a shift first: all money taken is counted in it.");
            return;
        }

        try
        {
            // Offer a tip only when the receipt settings allow it.
            ShowTip = await _printing.TipsEnabledAsync();
        }
        catch (Exception)
        {
            // The settings could not be read: no tip is offered, and the sale itself is
            // still possible.
            ShowTip = false;
        }

        _payments.Clear();
        PayMessage = "";
        PayMethod = "cash";
        PayReference = "";
        MobileProvider = "MTN";
        _tip = 0;
        _tipInvalid = false;
        TipText = "";
        TipMessage = "";
        RefreshPay();
        Stage = SellStage.Paying;
    }

    /// <summary>
    /// The total is worked out again from the cart on every call, so any change made after Pay
    /// still counts.
    /// </summary>
    private long GoodsTotal => _cart.Totals().TotalMinor;

    // What counts. The tip is part of it, so taking a tip after the goods are already
    // paid reopens the sale rather than counting as change.
    private long Total => GoodsTotal + _tip;

    private long Remaining()
        => Tender.Status(Total, _payments).RemainingMinor;

    private void RefreshPay()
    {
        var status = Tender.Status(Total, _payments);

        PayTotalText = MoneyText.Format(status.TotalMinor);
        PaidText = MoneyText.Format(status.PaidMinor);
        RemainingText = MoneyText.Format(status.RemainingMinor);
        ShowChange = status.ChangeMinor > 0;
        ChangeText = MoneyText.Format(status.ChangeMinor);
        // A tip that does not pass the check blocks completion even when the payments cover the
        // total, because the tip has been counted as zero.
        CanComplete = status.IsComplete && !Busy && !_tipInvalid;
        HasTip = _tip > 0;
        TipLineText = HasTip ? "includes a tip of " + MoneyText.Format(_tip) : "";

        PaymentRows.Clear();
        for (var i = 0; i < _payments.Count; i++)
        {
            var payment = _payments[i];
            var what = payment.Method switch
            {
                PaymentMethod.Cash => "Cash",
                PaymentMethod.Card => "Card  " + payment.Reference,
                _ => payment.Provider + " Money  " + payment.Reference,
            };
            PaymentRows.Add(new PaymentRow(i, what, MoneyText.Format(payment.AmountMinor)));
        }

        // Pre-fill the amount box with what is still owed: most payments are exactly that.
        if (!status.IsComplete)
            PayAmountText = MoneyText.Plain(status.RemainingMinor);
    }

    /// <summary>One tap: tip a percentage of the goods. Only bare numbers are built.</summary>
    [RelayCommand]
    private void SetTipPercent(string? percent)
    {
        if (!int.TryParse(percent, out var whole))
        {
            TipText = "";
            return;
        }

        // Whole percentages only. A result of zero clears the box, so no tip line is shown for an
        // amount too small to take.
        var tip = TipRules.FromPercent(GoodsTotal, whole);
        TipText = tip > 0 ? MoneyText.Plain(tip) : "";
    }

    [RelayCommand]
    private void ClearTip()
    {
        TipText = "";
    }

    private void TryAdd(PaymentEntry entry)
    {
        PayMessage = "";
        // A sale that is already fully paid takes no more tender, so paying again cannot turn into
        // extra change.
        if (Tender.Status(Total, _payments).IsComplete)
        {
            PayMessage = "This sale is already fully paid.";
            return;
        }

        if (entry.Method == PaymentMethod.Cash)
        {
            // Notes add up into one cash line: the cashier thinks in notes, the till
            // keeps a single line. The change is worked out from this line.
            var existingCash = _payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.AmountMinor);
            var others = _payments.Where(p => p.Method != PaymentMethod.Cash).ToList();
            var candidate = entry with { AmountMinor = entry.AmountMinor + existingCash };

            var problem = Tender.Check(Total, others, candidate);
            if (problem is not null)
            {
                PayMessage = problem;
                return;
            }

            // The old cash lines are removed only after the merged line passes the check, so a
            // rejected note leaves the payments as they were.
            _payments.RemoveAll(p => p.Method == PaymentMethod.Cash);
            _payments.Add(candidate);
        }
        else
        {
            var problem = Tender.Check(Total, _payments, entry);
            if (problem is not null)
            {
                PayMessage = problem;
                return;
            }

            // Tender.Tidy runs only on mobile and card entries. PayReference is cleared so the
            // next transaction ID is not reused by mistake.
            _payments.Add(Tender.Tidy(entry));
            PayReference = "";
        }

        RefreshPay();
    }

    // One tap hands over a specific note. Only bare numbers from the fixed list are
    // built, so the amount is parsed, never free text.
    [RelayCommand]
    private void AddCashNote(string? note)
    {
        if (MoneyText.ParseMinor(note) is { } amount)
            TryAdd(new PaymentEntry(PaymentMethod.Cash, amount, null, null));
    }

    /// <summary>Tap to take exactly what is still owed in cash.</summary>
    [RelayCommand]
    private void AddCashExact()
    {
        var remaining = Tender.Status(Total, _payments).RemainingMinor;
        if (remaining > 0)
            TryAdd(new PaymentEntry(PaymentMethod.Cash, remaining, null, null));
    }

    [RelayCommand]
    private void ChoosePayMethod(string? key)
    {
        // Any key other than mobile or card falls back to cash, so the method is always one of the
        // three that IsCash, IsMobile and IsCard test for.
        PayMethod = key is "mobile" or "card" ? key : "cash";
        PayReference = "";
        PayMessage = "";
    }

    [RelayCommand]
    private void AddPayment()
    {
        if (MoneyText.ParseMinor(PayAmountText) is not { } amount)
        {
            PayMessage = "Type the amount, for example 20,000.";
            return;
        }

        var entry = PayMethod switch
        {
            "mobile" => new PaymentEntry(PaymentMethod.MobileMoney, amount, MobileProvider, PayReference),
            "card" => new PaymentEntry(PaymentMethod.Card, amount, null, PayReference),
            _ => new PaymentEntry(PaymentMethod.Cash, amount, null, null),
        };
        TryAdd(entry);
    }

    [RelayCommand]
    private void RemovePayment(int index)
    {
        // The index comes from a PaymentRow built in RefreshPay. An out-of-range index is ignored
        // instead of throwing.
        if (index < 0 || index >= _payments.Count)
            return;

        _payments.RemoveAt(index);
        PayMessage = "";
        RefreshPay();
    }

    [RelayCommand]
    private void BackToSale()
    {
        Stage = SellStage.Selling;
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanCompleteNow))]
    private async Task CompleteAsync()
    {
        var person = _session.Person;
        if (person is null)
            return;

        if (Shift.Current is not { } shift)
        {
            Stage = SellStage.Selling;
            Shift.PromptOpen("No shift is open, so payment cannot be taken. " +
                             "Open a shift first: all money taken is counted in it.");
            return;
        }

        var catalogueVersion = (await _state.GetAsync()).CatalogueVersion;
        // Guid.CreateVersion7 starts with the current time, so sale IDs sort roughly in the order
        // the sales were made. The tip is passed separately because the cart totals leave it out.
        var draft = SaleBuilder.Build(_cart, _payments, Guid.CreateVersion7(), _clock.GetUtcNow(),
            person.UserId, person.DisplayName, shift.ShiftId, catalogueVersion, _tip);
        // Nothing is saved while the draft is null, so a short payment leaves the cart and the
        // payments untouched.
        if (draft is null)
        {
            PayMessage = "The sale is not fully paid yet.";
            return;
        }

        // Busy turns off the Complete command through CanCompleteNow, so a second tap cannot save
        // the sale twice while the first save is running.
        Busy = true;
        SaleRecord saved;
        try
        {
            // The sale is saved before anything else, including the receipt.
            saved = await _sales.SaveAsync(draft);
        }
        catch (Exception ex)
        {
            PayMessage = "The sale could not be saved: " + ex.Message;
            Busy = false;
            return;
        }

        // The cart and the payments are cleared only after the save succeeds. If the save fails,
        // the cashier can try again with the same sale.
        _cart.Clear();
        _payments.Clear();
        _tip = 0;
        TipText = "";
        RefreshCart();
        // The sale is already on record: bring the shift's drawer up to date before
        // showing the receipt.
        Busy = false;
        // The receipt is shown only after the drawer is refreshed, so the shift figures already
        // include this sale.
        await Shift.RefreshDrawerAsync(adjustOpening: true);
        await ShowReceiptAsync(saved, copy: false);
    }

    public Task OpenCopyAsync(SaleRecord sale) => ShowReceiptAsync(sale, copy: true);

    private async Task ShowReceiptAsync(SaleRecord sale, bool copy)
    {
        _current = sale;
        IsCopy = copy;
        PrintFailed = false;
        PrintStatus = "";

        DoneTitle = sale.IsVoided
            ? "Receipt " + sale.ReceiptNo + " (VOIDED)"
            : copy ? "Receipt " + sale.ReceiptNo : "Sale complete";
        // Only a copy can be voided, and only when the void rules allow it for the open shift.
        CanVoid = copy && VoidRules.Problem(sale, Shift.Current?.ShiftId) is null;
        ShowChangeDue = !copy && sale.ChangeMinor > 0;
        ChangeDueText = MoneyText.Format(sale.ChangeMinor);

        var lines = await _printing.LayoutAsync(sale, _tillName, copy);
        ReceiptPreview = string.Join("\n", lines.Select(l => l.Text));

        Stage = SellStage.Done;

        // A brand-new sale prints by itself so the cashier never hunts for a print button.
        // Reopening an old sale does not print: that would be a duplicate bill.
        if (!copy)
            await PrintCurrentAsync(false);
    }

    private async Task PrintCurrentAsync(bool reprint)
    {
        if (_current is null)
            return;

        PrintStatus = "Printing...";
        PrintFailed = false;

        var result = await _printing.PrintSaleAsync(_current, _tillName, reprint);
        if (result.Ok)
        {
            // The sale is marked as printed only after the printer reports success. A failed print
            // leaves the mark off, and Print again stays available.
            await _sales.MarkPrintedAsync(_current.SaleId);
            PrintStatus = "Receipt printed.";
        }
        else
        {
            PrintFailed = true;
            PrintStatus = result.Message;
        }
    }

    [RelayCommand]
    private Task PrintAgainAsync() => PrintCurrentAsync(true);

    [RelayCommand]
    private void NewSale()
    {
        _current = null;
        ReceiptPreview = "";
        Stage = SellStage.Selling;
        _ = SearchAsync();
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenRecent() => Leave<SalesViewModel>();

    // --- Void ---

    [RelayCommand]
    private void CloseOverlay()
    {
        Stage = SellStage.Selling;
        FocusSearchRequested?.Invoke();
    }

    public IReadOnlyList<string> VoidReasons => VoidRules.Reasons;

    [RelayCommand]
    private async Task OpenVoidAsync()
    {
        if (_current is null)
            return;

        var problem = VoidRules.Problem(_current, Shift.Current?.ShiftId);
        if (problem is not null)
        {
            PrintStatus = problem;
            PrintFailed = true;
            CanVoid = false;
            return;
        }

        VoidTitle = $"Void receipt {_current.ReceiptNo} ({MoneyText.Format(_current.Totals.TotalMinor)})";
        SelectedVoidReason = null;
        VoidNote = "";
        VoidMessage = "";
        Pin.Clear();

        Approvers.Clear();
        foreach (var person in await _people.ListAsync().ConfigureAwait(true))
            if (TillRoles.CanApproveOverrides(TillRoles.Parse(person.Role)) && person.HasPin)
                Approvers.Add(person);

        // The cashier being a manager makes them the obvious approver, as with a discount.
        SelectedApprover = Approvers.FirstOrDefault(a => a.UserId == _session.Person?.UserId)
                           ?? Approvers.FirstOrDefault();

        Stage = SellStage.Void;
    }

    [RelayCommand]
    private void BackFromVoid() => Stage = SellStage.Done;

    [RelayCommand]
    private async Task ConfirmVoidAsync()
    {
        var sale = _current;
        var person = _session.Person;
        if (sale is null || person is null)
            return;

        var reason = VoidRules.Reason(SelectedVoidReason, VoidNote);
        if (reason is null)
        {
            VoidMessage = "Choose why this sale is being voided.";
            return;
        }

        if (SelectedApprover is null)
        {
            VoidMessage = "Choose who is approving.";
            return;
        }

        if (Pin.Digits.Length == 0)
        {
            VoidMessage = $"{SelectedApprover.DisplayName} must type their PIN.";
            return;
        }

        // The PIN is cleared whether or not the approval succeeds, so the digits are not kept for
        // the next attempt.
        var result = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
        Pin.Clear();
        if (result.Status != SignInStatus.Accepted)
        {
            VoidMessage = result.Status switch
            {
                SignInStatus.WrongPin => $"Wrong PIN. {result.TriesLeft} tries left.",
                SignInStatus.TemporarilyLocked => $"Locked for {Math.Ceiling(result.LockedFor?.TotalMinutes ?? 1)} minute(s) after too many wrong PINs.",
                SignInStatus.NotAllowed => "Only a supervisor or manager can approve a void.",
                _ => "That approval was not accepted.",
            };
            return;
        }

        Busy = true;
        try
        {
            // One timestamp is used for both the void and its audit entry, so the two records agree.
            var now = _clock.GetUtcNow();
            var voided = await _sales.VoidAsync(sale.SaleId, reason, SelectedApprover.UserId,
                person.DisplayName, now);

            try
            {
                // Who corrected what is recorded in the audit log.
                await _audit.WriteAsync("sale_voided", SelectedApprover.UserId,
                    $"{voided.ReceiptNo} {MoneyText.Format(voided.Totals.TotalMinor)}: {reason} (by {person.DisplayName})", now);
            }
            catch
            {
                // The void itself is already recorded on the sale; a failed audit entry does
                // not undo it.
            }

            // The drawer has to reflect the correction before the cashier gets back to
            // the till, so this is awaited rather than fired.
            await Shift.RefreshDrawerAsync(adjustOpening: true);
            await ShowReceiptAsync(voided, copy: true);
        }
        catch (Exception ex)
        {
            VoidMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private void ShowLink(BooksLink link)
    {
        BooksLink = link;
        BooksLinkText = BooksLinkRules.Text(link);
        BooksLinkTip = BooksLinkRules.Tip(link);
    }

    [ObservableProperty] private string _booksLinkText = BooksLinkRules.Text(BooksLink.Unknown);
    [ObservableProperty] private string _booksLinkTip = BooksLinkRules.Tip(BooksLink.Unknown);

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        SyncBusy = true;
        SyncLine = "Syncing with Jaldevio Books...";
        try
        {
            // The sync is cancelled after 30 seconds, so the cashier sees a timeout message
            // instead of a busy indicator that never ends.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var outcome = await _sync.SyncAsync(cts.Token);
            SyncLine = outcome.Message;
            ShowLink(BooksLinkRules.From(outcome.State));
            // Let the shift check its sales against Jaldevio Books.
            await Shift.CheckBooksAsync();
            await RefreshCountsAsync();
            // The list is searched again only while selling, so a sync never rebuilds Results
            // behind an open dialog.
            if (IsSelling) // Show the products the sync brought in.
                await SearchAsync();
        }
        catch (OperationCanceledException)
        {
            SyncLine = "Jaldevio Books did not answer in time. You can keep selling; the till tries again by itself.";
            ShowLink(BooksLink.Unreachable);
        }
        catch (Exception ex)
        {
            SyncLine = "Sync did not finish: " + ex.Message;
        }
        finally
        {
            SyncBusy = false;
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            var device = await _device.GetAsync();
            _tillName = device?.TillName ?? "";
            TillLine = device is null ? "" : device.TillName + " - " + device.OutletName;
            await RefreshCountsAsync();
            // Only the first page is loaded; the rest follows as the cashier scrolls.
            await SearchAsync();
        }
        catch (Exception ex)
        {
            // Shown and logged, and the shift below still loads: nothing awaits this method.
            Serilog.Log.Warning(ex, "The sell page could not read the till's data");
            Notice = "The till's data could not be read: " + ex.Message;
        }
        await Shift.LoadAsync();
        await RefreshHealthAsync();

        // Selling without knowing which shift the sales belong to is the one thing the till
        // must not let happen, so the prompt is automatic rather than left until Pay.
        if (!Shift.HasOpenShift)
            Shift.PromptOpen(null);
    }

    private async Task RefreshHealthAsync()
    {
        try
        {
            var items = await _health.CheckAsync();
            // A failed check leaves the last health line showing and does not clear it.
            HasHealth = items.Count > 0;
            HealthIsProblem = items.Any(n => n.Level == NoticeLevel.Problem);
            // One message takes the whole row; the Settings page lists them all.
            HealthText = items.Count switch
            {
                0 => "",
                1 => items[0].Text,
                _ => items[0].Text + $"  (and {items.Count - 1} more: see Settings)",
            };
        }
        catch (Exception ex)
        {
            // Advisory: the till keeps selling whatever the checks say.
            Serilog.Log.Warning(ex, "The health check failed");
        }
    }

    private async Task RefreshCountsAsync()
    {
        var count = await _catalogue.CountAsync();
        var state = await _state.GetAsync();
        ProductsLine = state.CatalogueSyncedAt is { } at
            ? $"{count:N0} products, updated {at.ToLocalTime():dd MMM HH:mm}"
            : $"{count:N0} products, not checked against Jaldevio Books yet";
    }

    private void OnSyncChanged(SyncOutcome o)
    {
        // Sync events may arrive off the UI thread. The dispatcher moves the changes to bound
        // properties and collections back onto it.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            SyncLine = o.Message;
            ShowLink(BooksLinkRules.From(o.State));
            await RefreshCountsAsync();
            if (IsSelling) // Show the products the sync brought in.
                await SearchAsync();
        });
    }

    /// <summary>
    /// Searches again once typing pauses. A newer query cancels this one.
    /// </summary>
    private async Task SearchAfterPauseAsync()
    {
        // Cancelling the previous token ends its delay or its page read. SearchAsync also checks
        // the token after the read, so only the newest query fills Results.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        try
        {
            // A short pause lets typing or a scan finish before searching; an empty box
            // searches at once.
            if (SearchText.Length > 0)
                await Task.Delay(120, cts.Token);
            await SearchAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A newer query replaced this one.
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "The product search failed");
        }
    }

    private async Task SearchAsync(CancellationToken ct = default)
    {
        var query = SearchText;
        var page = await _catalogue.SearchPageAsync(query, 0, PageSize, activeOnly: true, ct);
        // The query is captured before the await and compared after it, so a slower search for
        // older text never overwrites the list a newer search has already shown. Cancellation
        // alone is not enough, because SearchAsync is also called without a token.
        if (ct.IsCancellationRequested || query != SearchText)
            return; // A newer one is on its way.

        Results.Clear();
        foreach (var entry in page.Items)
            Results.Add(ProductRow.From(entry));

        _matchTotal = page.Total;
        ShowResultsLine(query);
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = "";

    /// <summary>Fills the next page when the cashier scrolls to the end of the list.</summary>
    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // The LoadingMore flag stops a second scroll event from fetching the same offset twice.
        // Once every match is already shown, there is nothing left to fetch.
        if (LoadingMore || Results.Count >= _matchTotal)
            return;

        LoadingMore = true;
        try
        {
            var query = SearchText;
            var skip = Results.Count;
            var page = await _catalogue.SearchPageAsync(query, skip, PageSize, activeOnly: true);
            // Both the text and the row count must still match what this fetch was based on. A new
            // search clears the list, and appending to it would give rows from two different
            // queries or skip some rows.
            if (query != SearchText || skip != Results.Count)
                return; // The list moved on while this was being fetched.

            foreach (var entry in page.Items)
                Results.Add(ProductRow.From(entry));
            _matchTotal = page.Total;
            ShowResultsLine(query);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "The next page of products could not be loaded");
        }
        finally
        {
            LoadingMore = false;
        }
    }

    [ObservableProperty] private string _resultsLine = "";
    [ObservableProperty] private string _emptyText = "";

    private void ShowResultsLine(string query)
    {
        NoResults = _matchTotal == 0;
        // Trimming means a box holding only spaces shows the no-products-yet message, not a
        // no-match message for blank text.
        EmptyText = query.Trim().Length > 0
            ? "No products match \"" + query.Trim() + "\"."
            : "No products yet. Choose Sync now to bring them from Jaldevio Books.";
        // The count line is empty when there are no results. It shows "of" only while more pages
        // remain, and uses the singular for exactly one product.
        ResultsLine = _matchTotal == 0
            ? ""
            : Results.Count < _matchTotal
                ? $"Showing {Results.Count:N0} of {_matchTotal:N0}. Scroll for more, or type to narrow the list."
                : _matchTotal == 1 ? "1 product" : $"{_matchTotal:N0} products";
    }

    [RelayCommand]
    private void AddProduct(ProductRow? row)
    {
        if (row is null) return;
        Add(row.Entry);
    }

    /// <summary>
    /// Enter in the product box. A product carrying the typed barcode is added; failing
    /// that, the first product the list shows for the text.
    /// </summary>
    [RelayCommand]
    private async Task AddFromSearchAsync()
    {
        var query = SearchText.Trim();
        if (query.Length == 0)
            return;

        // Let the search that already answered this box settle before reading anything,
        // so Enter never decides on a list that is still on its way.
        await _searchTask;

        // The barcode lookup runs first, so a scanned code adds its exact product even when the
        // text search lists a different product first.
        var byCode = await _catalogue.FindByBarcodeAsync(query);
        var entry = byCode ?? Results.FirstOrDefault()?.Entry;
        if (entry is null)
        {
            Notice = "Nothing found for \"" + query + "\".";
            return;
        }

        Add(entry);
    }

    private void Add(CatalogueEntry entry)
    {
        var result = _cart.Add(entry);
        Notice = result.Ok ? "" : result.Problem ?? "";
        // The box is cleared only when the product was added. After a refusal the text stays so
        // the cashier can see what was tried.
        if (result.Ok)
            SearchText = ""; // A clear box is ready for the next scan.

        RefreshCart();
        FocusSearchRequested?.Invoke();
    }

    // --- Leaving the till ---

    [ObservableProperty] private string _voidNote = "";
    [ObservableProperty] private string _voidMessage = "";
    [ObservableProperty] private string _voidTitle = "";

    [RelayCommand]
    private void StaffPins() => Leave<StaffPinsViewModel>();

    [RelayCommand]
    private void OpenSettings() => Leave<SettingsViewModel>();

    [RelayCommand]
    private void SignOut()
    {
        // A cashier walking away with goods ringed up must not leave them there for
        // the next person at this till to pay, or to void by accident. Signing out
        // always starts from a clean screen.
        _cart.Clear();
        _session.SignOut();
        Leave<SignInViewModel>();
    }

    /// <summary>
    /// Stops listening for sync, update and health changes before another page is shown.
    /// </summary>
    private void Leave<T>() where T : class
    {
        // Handlers are removed and the timer stopped before navigating away. Otherwise sync,
        // update and health events would keep updating a page that is no longer shown.
        _sync.Changed -= OnSyncChanged;
        _updates.Changed -= OnUpdateChanged;
        _healthTimer.Stop();
        Shift.Detach();
        _nav.Show<T>();
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    [RelayCommand]
    private void OpenUpdate()
    {
        // Opens the release page the updater was pointed at, never anything else: a
        // bad link must not reach the cashier as a program to run.
        if (!UpdateRules.IsSafeLink(_updateUrl))
            return;

        try
        {
            // UseShellExecute hands the link to whatever program the system has registered for it,
            // instead of starting it as an executable.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(_updateUrl!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            UpdateText = UpdateText + " (The link could not be opened: " + ex.Message + ")";
        }
    }

    private void OnUpdateChanged(UpdateStatus s)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => ShowUpdate(s));
    }

    private void ShowUpdate(UpdateStatus s)
    {
        HasUpdate = s.ShowNotice;
        UpdateRequired = s.State == UpdateState.Required;
        UpdateText = UpdateRules.Text(s);
        // The link is stored even when no download is offered, but OpenUpdate checks it again
        // before use.
        _updateUrl = s.DownloadUrl;
        CanDownloadUpdate = s.CanDownload;
    }
}
