/*
 * Code-behind for a user control; its constructor just builds the XAML-declared content.
 */
using System.Windows;
using System.Windows.Controls;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
