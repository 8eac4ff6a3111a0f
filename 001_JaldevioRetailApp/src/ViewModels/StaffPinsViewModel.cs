/*
 * Lets a manager set or clear a staff member's PIN. Each save checks the role, the chosen person
 * and the PIN length, in that order. It then hashes off the UI thread, stores the hash and writes
 * an audit entry naming both people. Finally it reloads the staff list so the PIN status shows the
 * change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Security;
using Jaldevio.Retail.Core.Staff;

namespace Jaldevio.Retail.App.ViewModels;

/// <summary>The roster: a manager sets or clears a person's PIN. A cleared PIN is set again at the next sign-in.</summary>
public sealed partial class StaffPinsViewModel : ObservableObject
{
    private readonly ICashierStore _people;
    private readonly IAuditLog _audit;
    private readonly TillSession _session;
    private readonly Navigator _nav;
    private readonly TimeProvider _clock;

    [ObservableProperty] private CashierRecord? _selectedPerson;
    [ObservableProperty] private string _message = "";

    public StaffPinsViewModel(ICashierStore people, IAuditLog audit, TillSession session, Navigator nav, TimeProvider clock)
    {
        (_people, _audit, _session, _nav, _clock) = (people, audit, session, nav, clock);
        _ = LoadAsync();
    }

    public ObservableCollection<CashierRecord> Staff { get; } = [];
    public PinEntry Pin { get; } = new();

    private async Task LoadAsync()
    {
        Staff.Clear();
        foreach (var person in await _people.ListAsync())
            Staff.Add(person);
    }

    [RelayCommand]
    private Task SetPinAsync() => SaveAsync(Pin.Digits);

    [RelayCommand]
    private Task ClearPinAsync() => SaveAsync(null);

    private async Task SaveAsync(string? pin)
    {
        // An allowed role is not enough on its own: someone must also be signed in, as their id
        // goes into the audit entry.
        if (!TillRoles.CanManageStaffPins(_session.Role) || _session.Person is not { } by)
        {
            Message = "Only a manager can change PINs.";
            return;
        }
        if (SelectedPerson is not { } person)
        {
            Message = "Choose a person first.";
            return;
        }
        // Null means clear and passes. An empty pad or a PIN shorter than 4, such as 123, is
        // refused.
        if (pin is { Length: < 4 })
        {
            Message = "A PIN has 4 to 8 digits.";
            return;
        }

        // Hashing is slow on purpose, so it runs off the UI thread.
        var hash = pin is null ? null : await Task.Run(() => PinHasher.Hash(pin));
        // A null hash clears the stored PIN, and the audit entry is written only after this store
        // call returns.
        await _people.SetPinHashAsync(person.UserId, hash);
        await _audit.WriteAsync(pin is null ? "pin_cleared" : "pin_set", by.UserId,
            $"{person.DisplayName} (by {by.DisplayName})", _clock.GetUtcNow());
        Pin.Clear();
        Message = pin is null
            ? $"{person.DisplayName}'s PIN is cleared: they choose a new one when they next sign in."
            : $"{person.DisplayName}'s PIN is set.";
        // Reloading rebuilds every Staff entry, so the list reflects the new PIN state.
        await LoadAsync();
    }

    [RelayCommand]
    private void Back() => _nav.Show<HomeViewModel>();
}
