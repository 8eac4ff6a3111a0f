/*
 * Signs a chosen staff member in with a PIN. The staff list loads once from the constructor.
 * Choosing a person clears the PIN pad, and a person without a PIN is asked to type a new one. On
 * acceptance the session takes the person and the home screen opens; every other status becomes a
 * message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Core.Staff;

namespace Jaldevio.Retail.App.ViewModels;

public sealed partial class SignInViewModel : ObservableObject
{
    private readonly SignInService _signIn;
    private readonly TillSession _session;
    private readonly Navigator _nav;

    [ObservableProperty] private CashierRecord? _selectedPerson;
    [ObservableProperty] private string _message = "";

    public SignInViewModel(ICashierStore people, SignInService signIn, TillSession session, Navigator nav)
    {
        (_signIn, _session, _nav) = (signIn, session, nav);
        _ = LoadAsync(people);
    }

    public ObservableCollection<CashierRecord> Staff { get; } = [];
    public PinEntry Pin { get; } = new();

    private async Task LoadAsync(ICashierStore people)
    {
        foreach (var person in await people.ListAsync())
            Staff.Add(person);
        Message = Staff.Count == 0 ? "No staff yet: sync with Jaldevio Books brings them." : "";
    }

    partial void OnSelectedPersonChanged(CashierRecord? value)
    {
        Pin.Clear();
        Message = value is { HasPin: false } ? $"{value.DisplayName} has no PIN yet: type a new one of 4 to 8 digits to set it." : "";
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        if (SelectedPerson is not { } person)
        {
            Message = "Choose your name first.";
            return;
        }
        // Both checks run here, before the sign-in service is called.
        if (Pin.Digits.Length == 0)
        {
            Message = "Type your PIN.";
            return;
        }

        var result = await _signIn.SignInAsync(person.UserId, Pin.Digits);
        // The PIN pad is cleared after every attempt, accepted or not, so digits never carry over.
        Pin.Clear();
        if (result.Status == SignInStatus.Accepted)
        {
            // The person returned by the service is preferred, falling back to the one chosen in
            // the list.
            _session.SignIn(result.Person ?? person);
            _nav.Show<HomeViewModel>();
            return;
        }

        Message = result.Status switch
        {
            SignInStatus.WrongPin => $"Wrong PIN. {result.TriesLeft} tries left.",
            SignInStatus.TemporarilyLocked => $"Locked for {Math.Ceiling(result.LockedFor?.TotalMinutes ?? 1)} minute(s) after too many wrong PINs.",
            SignInStatus.PinTooShort => "A new PIN has 4 to 8 digits.",
            _ => "That sign-in was not accepted.",
        };
    }
}
