/*
 * Edits the receipt and printer settings and shows till health notices. The printer list and
 * second backup folder are read once at construction, and the stored settings load asynchronously.
 * Notices are rebuilt after loading, after each save and after a new recovery key, so a fixed
 * problem drops off the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Printing;

namespace Jaldevio.Retail.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly TillHealthService _health;
    private readonly RecoveryService _recovery;
    private readonly Navigator _nav;

    [ObservableProperty] private string _businessName = "";
    [ObservableProperty] private bool _tipsEnabled;
    [ObservableProperty] private string _printer = "";
    [ObservableProperty] private string _columnsText = "42";
    [ObservableProperty] private string _message = "";
    /// <summary>
    /// Holds the new key only for display; nothing else in this class sets it.
    /// </summary>
    [ObservableProperty] private string _recoveryKey = "";

    public SettingsViewModel(ISettingsStore settings, IPrinterDiscovery printers, TillHealthService health,
        BackupService backup, RecoveryService recovery, Navigator nav)
    {
        (_settings, _health, _recovery, _nav) = (settings, health, recovery, nav);
        Printers = printers.List();
        BackupFolder = backup.SecondFolder;
        _ = LoadAsync();
    }

    /// <summary>The installed printers; a network printer is typed as tcp:HOST:PORT.</summary>
    public IReadOnlyList<string> Printers { get; }
    public string BackupFolder { get; }
    public ObservableCollection<HealthNotice> Notices { get; } = [];

    /// <summary>
    /// Columns is shown as text so the user can type freely; SaveAsync parses it back.
    /// </summary>
    private async Task LoadAsync()
    {
        var s = await _settings.GetAsync();
        (BusinessName, TipsEnabled) = (s.Receipt.BusinessName, s.Receipt.TipsEnabled);
        (Printer, ColumnsText) = (s.Printer.Printer, s.Printer.Columns.ToString());
        await RefreshNoticesAsync();
    }

    private async Task RefreshNoticesAsync()
    {
        Notices.Clear();
        foreach (var notice in await _health.CheckAsync())
            Notices.Add(notice);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Widths outside 16 to 80 characters are refused before anything is stored, so 100 or
        // "abc" keep the old settings.
        if (!int.TryParse(ColumnsText.Trim(), out var columns) || columns is < 16 or > 80)
        {
            Message = "Type the receipt width in characters, for example 42 (32 on narrow paper).";
            return;
        }
        // The whole TillSettings is replaced, built from the fields as they stand now.
        await _settings.SaveAsync(new TillSettings(new ReceiptSettings(BusinessName.Trim(), TipsEnabled),
            new PrinterProfile(Printer.Trim(), columns)));
        Message = "Saved.";
        await RefreshNoticesAsync();
    }

    [RelayCommand]
    private async Task MakeRecoveryKeyAsync()
    {
        // CreateKey writes the recovery file and copies it to both backup folders, so the refresh
        // below clears the missing-key notice.
        RecoveryKey = _recovery.CreateKey();
        Message = "Write the recovery key down and keep it away from the till: it is shown only this once.";
        await RefreshNoticesAsync();
    }

    [RelayCommand]
    private void Back() => _nav.Show<HomeViewModel>();
}
