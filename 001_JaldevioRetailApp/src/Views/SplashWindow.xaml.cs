using System.Windows;
using Jaldevio.Retail.App.Services;

namespace Jaldevio.Retail.App.Views;

// The window shown the instant the till opens: the version and a status line.
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        // Set once at construction; the version never changes while the splash is shown.
        VersionText.Text = $"Version {AppInfo.Version}";
    }

    /// <summary>What the till is doing now - e.g. "Opening the till...".</summary>
    public void SetStatus(string text) => StatusText.Text = text;
}
