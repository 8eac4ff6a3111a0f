/*
 * Sends the typed pairing code, trimmed, to the pairing service and shows its message. Only a
 * successful result moves on to sign-in, and an exception is shown as text instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.Sync;

namespace Jaldevio.Retail.App.ViewModels;

public sealed partial class PairingViewModel(PairingService pairing, Navigator nav) : ObservableObject
{
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _message = "Type the pairing code the office gave you for this till.";

    [RelayCommand]
    private async Task PairAsync()
    {
        Message = "Pairing with Jaldevio Books...";
        try
        {
            var result = await pairing.PairAsync(Code.Trim());
            Message = result.Message;
            if (result.Ok)
                nav.Show<SignInViewModel>();
        }
        catch (Exception ex)
        {
            // The status line keeps the exception text so the user sees why.
            Message = "Pairing did not finish: " + ex.Message;
        }
    }
}
