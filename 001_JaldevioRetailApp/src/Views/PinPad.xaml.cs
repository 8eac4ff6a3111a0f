using System.Windows;
using System.Windows.Controls;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

// A numeric keypad for entering PINs.
public partial class PinPad : UserControl
{
    /// <summary>
    /// Keys and entry live in XAML bindings, not here.
    /// </summary>
    public PinPad() => InitializeComponent();
}
