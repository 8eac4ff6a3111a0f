using System.Windows;
using System.Windows.Controls;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

// The overlays that sit over the returns workspace.
public partial class ReturnOverlays : UserControl
{
    /// <summary>
    /// No logic; overlay state comes from the view model.
    /// </summary>
    public ReturnOverlays() => InitializeComponent();
}
