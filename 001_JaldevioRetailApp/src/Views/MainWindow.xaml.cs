/*
 * Window code-behind whose constructor only loads the content declared in its XAML.
 */
using System.Windows;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
