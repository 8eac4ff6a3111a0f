/*
 * User control code-behind with no logic; the constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

public partial class SalesView : UserControl
{
    public SalesView() => InitializeComponent();
}
