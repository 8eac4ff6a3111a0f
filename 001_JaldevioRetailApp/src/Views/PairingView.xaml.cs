/*
 * User control code-behind; its constructor only builds the layout its XAML declares.
 */
using System.Windows;
using System.Windows.Controls;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

// First-run pairing screen.
public partial class PairingView : UserControl
{
    public PairingView() => InitializeComponent();
}
