using System.Windows;
using System.Windows.Controls;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

// The staff roster - who works this till and their PINs.
public partial class StaffPinsView : UserControl
{
    /// <summary>
    /// No logic; roster and PINs come from bindings.
    /// </summary>
    public StaffPinsView() => InitializeComponent();
}
