using System.Windows.Controls;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

// The sign-in screen. Code-behind needs no logic.
public partial class SignInView : UserControl
{
    /// <summary>
    /// Only builds the XAML; all behaviour is bound.
    /// </summary>
    public SignInView() => InitializeComponent();
}
