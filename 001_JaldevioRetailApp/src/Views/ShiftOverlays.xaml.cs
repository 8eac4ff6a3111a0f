/*
 * User control code-behind; the constructor only initializes the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

public partial class ShiftOverlays : UserControl
{
    public ShiftOverlays() => InitializeComponent();
}
