/*
 * Restores the till from a backup folder and a typed key. The folder comes from Browse or is typed
 * in. Restore then runs RecoveryRestore.Restore on a worker thread. On success it closes the
 * window with Restored set; otherwise it shows the message in the status line. Restored stays
 * false whenever the window closes through New or without a successful restore.
 */
using System.Windows;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.Data;

namespace Jaldevio.Retail.App.Views;

// First-run recovery from a backup, using the owner's recovery key.
public partial class RestoreWindow : Window
{
    /// <summary>Whether the restore completed.</summary>
    public bool Restored { get; private set; }

    public RestoreWindow() => InitializeComponent();

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose the folder that holds the till's backups"
        };
        // ShowDialog returns a nullable bool, so only an explicit true fills the box; a cancel
        // leaves any typed path as it was.
        if (dialog.ShowDialog(this) == true)
            FolderBox.Text = dialog.FolderName;
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole attempt so a second click cannot start a parallel restore; the
        // finally block re-enables it on every path.
        RestoreButton.IsEnabled = false;
        Status.Foreground = (System.Windows.Media.Brush)FindResource("Ink");
        Status.Text = "Restoring...";
        try
        {
            // The boxes are read here on the UI thread because the worker lambda below must not
            // touch controls.
            var folder = FolderBox.Text.Trim();
            var key = KeyBox.Text;
            var result = await Task.Run(() => RecoveryRestore.Restore(
                folder, key,
                destDb: AppPaths.Database,
                keyFile: AppPaths.KeyFile,
                recoveryFile: AppPaths.RecoveryFile,
                protector: new DpapiProtector()));
            Serilog.Log.Warning("Restore with a recovery key: {Restored} {Message}", result.Restored, result.Message);
            if (result.Restored)
            {
                MessageBox.Show(this, result.Message, "Jaldevio Retail",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Restored = true;
                Close();
            }
            else
            {
                Status.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
                Status.Text = result.Message;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Restore with a recovery key failed");
            Status.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
            Status.Text = "The restore did not finish: " + ex.Message;
        }
        finally { RestoreButton.IsEnabled = true; }
    }

    private void New_Click(object sender, RoutedEventArgs e) => Close();
}
