using System.Threading;
using System.Windows;
using Jaldevio.Retail.Core;
using Jaldevio.Retail.Data;
using Jaldevio.Retail.App.Services;
using Jaldevio.Retail.App.ViewModels;
using Jaldevio.Retail.App.Views;
using Jaldevio.Retail.Core.Printing;
using Jaldevio.Retail.Hardware;
using Jaldevio.Retail.Sync;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Jaldevio.Retail.App;

public partial class App : Application
{
    public const string InstanceName = "Jaldevio.Retail.Till";

    private IHost? _host;
    private Mutex? _instance;

    /// <summary>The splash, from the first instant to the first screen.</summary>
    private static SplashWindow? _splash;

    private async Task StatusAsync(string text)
    {
        if (_splash == null)
        {
            return;
        }
        _splash.SetStatus(text);

        // Give the window a chance to paint before the next slow step.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
    }

    private static void CloseSplash()
    {
        _splash?.Close();
        _splash = null;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The splash and the dialogs shown before the main window would otherwise end the app when
        // they close, under the default OnLastWindowClose. Switched to OnMainWindowClose only once
        // the main window is shown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The named mutex is owned by this process from creation when first is true; the same name
        // from any other copy on this computer reports first as false.
        _instance = new Mutex(true, InstanceName, out bool first);
        if (!first)
        {
            // A second till on the same folder is never wanted.
            MessageBox.Show("Jaldevio Retail is already open on this computer. Look for it on the taskbar.",
                "Jaldevio Retail", MessageBoxButton.OK, MessageBoxImage.Information);
            // The mutex was not acquired here, so it is only disposed, never released.
            _instance.Dispose();
            _instance = null;
            Shutdown(1);
            return;
        }

        // Before anything else loads, so the till never flashes blank.
        _splash = new SplashWindow();
        // Started with the splash so the minimum display time counts from when it first appears.
        SplashClock.Restart();
        _splash.Show();
        await StatusAsync("Starting");

        // Unexpected errors must not end the till mid-sale. Show, record, carry on.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled error");
            MessageBox.Show($"Something went wrong. The till will carry on; if it happens again, tell the office.\n\n{args.Exception.Message}",
                "Jaldevio Retail", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking it handled keeps the dispatcher running; only exceptions on the UI thread
            // arrive here.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Fatal(args.ExceptionObject as Exception, "Fatal error (terminating: {Terminating})", args.IsTerminating);
            // The process may be ending, so the log is flushed here or the last entries are lost.
            Log.CloseAndFlush();
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "A background task failed and nobody was waiting for it");
            // Marking it observed stops the failure from being raised again when the task is
            // collected.
            args.SetObserved();
        };

        try
        {
            // The logger writes under this folder, so it must exist before the logger is built.
            Directory.CreateDirectory(AppPaths.Folder);
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(AppPaths.Logs, "till-.log"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1024L * 1024 * 1024,
                    retainedFileCountLimit: 14,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // The lifetime handlers above may run before this point and log to the default logger,
            // which discards everything.
            Log.Information("Jaldevio Retail {Version} starting on {Os}", AppInfo.Version, Environment.OSVersion);

            // First run on a computer with nothing here: offer to restore from a
            // backup before the database is created fresh by the first launch below.
            if (!File.Exists(AppPaths.Database) && !File.Exists(AppPaths.KeyFile))
            {
                // The restore window is modal; the splash is closed first so it cannot sit over
                // it.
                CloseSplash();
                new RestoreWindow().ShowDialog();
            }
            await StatusAsync("Getting ready");

            // Building registers services without opening the database; that is left until after
            // the check below.
            _host = BuildHost();

            // Damage and failed updates are dealt with here, before the database
            // is opened. Opening it would either throw or quietly rewrite a file
            // that needs looking at, with no backup between.
            await StatusAsync("Checking the till's data");
            // Exit code 4 means the data was damaged or missing and no restore was taken, so the
            // database must stay closed.
            if (!PrepareDatabase(_host.Services))
            {
                Shutdown(4);
                return;
            }

            await StatusAsync("Opening the till's data");
            // Only reached when the check passed or a restore was made; this is where a missing
            // file is created fresh.
            _host.Services.GetRequiredService<RetailDatabase>().Initialize();

            await StatusAsync("Starting");
            // Hosted services such as sync and backup start only after the database is open.
            await _host.StartAsync();

            var navigator = _host.Services.GetRequiredService<Navigator>();

            // A till that has not been paired yet starts with pairing.
            var device = await _host.Services.GetRequiredService<IDeviceStore>().GetAsync();
            if (device == null)
            {
                navigator.Show<PairingViewModel>();
            }
            else
            {
                navigator.Show<SignInViewModel>();
            }

            // The main view model is a singleton, so the screen the navigator chose above is
            // already set on it.
            var window = new MainWindow { DataContext = _host.Services.GetRequiredService<MainViewModel>() };

            // If anything closes the window to get back to the desktop, end the whole till.
            window.Closed += (_, _) => Shutdown();

            MainWindow = window;

            await StatusAsync("Ready");

            // Keep the splash up until it has been on screen long enough to notice,
            // so it never reads as a flicker.
            var remaining = SplashMinimum - SplashClock.Elapsed;
            // A splash closed by a restore dialog earlier is not kept up again.
            if (_splash is not null && remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining);
            }

            window.Show();
            // From here, closing the main window ends the till, which the Closed handler also does
            // explicitly.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            // Give the till its keyboard before lowering the splash, so the first
            // screen is ready to take input the moment the window appears. Without
            // this, Windows can return focus to the window being torn down and
            // leave the till behind it, where no keystrokes reach it.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);
            window.Activate();

            // The Activate call must come before this, or focus falls back to the splash as it
            // closes.
            CloseSplash();
        }
        catch (DatabaseKeyUnreadableException ex)
        {
            CloseSplash();
            Log.Error(ex, "The database key cannot be read");
            if (MessageBox.Show(
                    $"{ex.Message}\n\nOpen the till on the Windows account and computer it was set up on." +
                    "\n\nIf this is a replacement computer, choose Yes to restore the till from its backups with " +
                    "the recovery key. The files here are kept aside, not deleted. Otherwise choose No.",
                    "Jaldevio Retail", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
            {
                try
                {
                    // One stamp for all four files, so the database, its -wal and -shm files and
                    // the key stay matched as a set.
                    var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    // Release the till's own pooled connections first. Otherwise
                    // the move is refused for being in use, and the till opens
                    // again on the same key it could not read.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    foreach (var file in new[] { AppPaths.Database, AppPaths.Database + "-wal", AppPaths.Database + "-shm", AppPaths.KeyFile })
                    {
                        if (File.Exists(file))
                        {
                            // The -wal and -shm files are moved with the database; left behind,
                            // they would be applied to a different database file later.
                            File.Move(file, file + ".unreadable-" + stamp, overwrite: true);
                        }
                    }
                    var restore = new RestoreWindow();
                    restore.ShowDialog();
                    if (restore.Restored)
                    {
                        MessageBox.Show("Open Jaldevio Retail again to start the restored till.",
                            "Jaldevio Retail", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception renameEx)
                {
                    Log.Error(renameEx, "Setting the unreadable files aside failed");
                    MessageBox.Show($"The files could not be set aside: {renameEx.Message}", "Jaldevio Retail", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Exit code 2 applies whether or not a restore ran; a restored till needs a fresh
            // start to open it.
            Shutdown(2);
        }
        catch (SchemaTooNewException ex)
        {
            CloseSplash();
            Log.Error(ex, "The database is newer than this app");
            MessageBox.Show($"{ex.Message}\n\nInstall the latest Jaldevio Retail and try again.", "Jaldevio Retail", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 3: the file is left untouched so a newer version can still open it.
            Shutdown(3);
        }
        catch (Exception ex)
        {
            // Any other failure, such as the host not starting: marked handled further on, it
            // would leave a till with no window holding the instance mutex.
            CloseSplash();
            Log.Fatal(ex, "The till could not start");
            MessageBox.Show($"Jaldevio Retail could not start.\n\n{ex.Message}", "Jaldevio Retail", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(5);
        }
        finally
        {
            // Failures are dealt with above, with a window of their own. If the
            // splash is still showing, those never ran and the till would be
            // left behind a splash that never goes away.
            CloseSplash();
        }
    }

    private static readonly System.Diagnostics.Stopwatch SplashClock = new();
    private static readonly TimeSpan SplashMinimum = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// Repairs nothing. Reports what is wrong with the till's data and, when it
    /// cannot go on, offers the newest backup, dated. Returns false when the till
    /// must not open the database.
    /// </summary>
    private static bool PrepareDatabase(IServiceProvider services)
    {
        var maintenance = services.GetRequiredService<DatabaseMaintenance>();
        // The local folder first, then the second copy kept by the backup service; both are
        // searched for the newest backup.
        var backupFolders = new[] { AppPaths.Backups, services.GetRequiredService<BackupService>().SecondFolder };

        if (maintenance.DatabaseFileExists)
        {
            var check = maintenance.CheckIntegrity();
            if (!check.Ok)
            {
                Log.Error("The database failed its check: {Message}", check.Message);
                // Returns false unless a restore succeeds, so a damaged file is never opened.
                return OfferRestore(maintenance, backupFolders, "The till's data file is damaged.");
            }
        }
        else if (backupFolders.SelectMany(maintenance.ListBackups).Any())
        {
            // The data file is gone but backups exist. Opening the database now
            // would create a blank file and key on top of them, leaving the
            // backups unreadable.
            Log.Warning("The database file is missing but backups exist");
            // Declining or finding no backup still lets the till start fresh here, because
            // mayContinueWithoutRestore is true.
            if (!OfferRestore(maintenance, backupFolders, "The till's data file is missing, but there are backups of it.", mayContinueWithoutRestore: true))
            {
                return false;
            }
        }

        // Checked after any restore, so a restored older file is also backed up before it is
        // updated.
        if (maintenance.NeedsMigration())
        {
            try
            {
                // The tag marks this copy apart from routine backups, which leaves the pre-update
                // state recoverable.
                maintenance.Backup(AppPaths.Backups, tag: "before-update");
                Log.Information("Backed up before the database is updated");
            }
            catch (Exception ex)
            {
                // The update must not be held back by a full drive. Recorded; the
                // till carries on.
                Log.Error(ex, "The backup before the update could not be made; carrying on with the update");
            }
        }

        return true;
    }

    private static bool OfferRestore(DatabaseMaintenance maintenance, IEnumerable<string> folders, string problem, bool mayContinueWithoutRestore = false)
    {
        // Every path below shows a message box, so the splash must go first.
        CloseSplash();

        var folderList = folders.ToList();
        // Backups from both folders are compared together by time, so the newest overall wins
        // whichever folder holds it.
        var newest = folderList
            .SelectMany(maintenance.ListBackups)
            .OrderByDescending(b => b.At)
            .FirstOrDefault();

        if (newest == null)
        {
            MessageBox.Show(
                $"{problem}\n\nNo backup was found to restore from. Ask the office for help; do not delete anything in {AppPaths.Folder}.",
                "Jaldevio Retail", MessageBoxButton.OK, MessageBoxImage.Error);
            // With no backup, starting fresh is allowed only when the file was missing; damage
            // always stops the till.
            return mayContinueWithoutRestore;
        }

        var choice = MessageBox.Show(
            $"{problem}\n\n" +
            $"Jaldevio Retail can restore the newest backup, from {newest.At.ToLocalTime():dd MMM yyyy HH:mm}.\n\n" +
            "Sales made after that time are not in the backup. Their printed receipts and every shift already " +
            "sent to Jaldevio Books are safe. " +
            (mayContinueWithoutRestore
                ? "Choose No to start the till with a fresh, empty database instead."
                : "The damaged file is kept aside, not deleted. Choose No to close the till without changing anything.")
            + "\n\nRestore the backup?",
            "Jaldevio Retail", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (choice != MessageBoxResult.Yes)
        {
            return mayContinueWithoutRestore;
        }

        // The whole folder list is passed, so the restore picks the newest itself rather than the
        // one named in the message.
        var outcome = maintenance.RestoreLatest(folderList);
        Log.Warning("Restore from backup: {Restored} {Message} (damaged file kept as {Kept})",
            outcome.Restored, outcome.Message, outcome.DamagedKeptAs);

        MessageBox.Show(outcome.Restored
                ? $"{outcome.Message}{(outcome.DamagedKeptAs == null ? "" : $"\n\nThe damaged file was kept as {Path.GetFileName(outcome.DamagedKeptAs)}.")}"
                : outcome.Message,
            "Jaldevio Retail", MessageBoxButton.OK, outcome.Restored ? MessageBoxImage.Information : MessageBoxImage.Error);

        // A failed restore still lets the till start fresh when the file was missing, never when
        // it was damaged.
        return outcome.Restored || mayContinueWithoutRestore;
    }

    private static IHost BuildHost()
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
        });

        // A missing Till section gives default options rather than null.
        var options = builder.Configuration.GetSection("Till").Get<TillOptions>() ?? new TillOptions();

        builder.Services.AddSerilog(Log.Logger);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(TimeProvider.System);

        builder.Services.AddSingleton<ISecretProtector, DpapiProtector>();
        builder.Services.AddRetailData(new RetailDatabaseOptions(AppPaths.Database, AppPaths.KeyFile));

        builder.Services.AddSingleton<IBooksApi>(_ =>
        {
            // A SocketsHttpHandler that recycles connections every few minutes avoids
            // holding open sockets across sleep/wake and network changes.
            var http = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) });
            http.Timeout = TimeSpan.FromSeconds(30);
            http.BaseAddress = new Uri(options.BooksUrl);
            return new BooksApi(http);
        });
        builder.Services.AddSingleton<IDeviceTokenProvider, DeviceTokenProvider>();
        builder.Services.AddSingleton<PairingService>();
        builder.Services.AddSingleton<ITillSyncService, TillSyncService>();
        builder.Services.AddSingleton<IAppVersion, AppVersionProvider>();
        builder.Services.AddSingleton<UpdateCheckService>();
        builder.Services.AddSingleton<IOutboxSender, OutboxSender>();
        // SyncMinutes is clamped to 1 to 60; a value of 0 or 500 becomes 1 or 60 minutes.
        builder.Services.AddSingleton(sp => new SyncLoop(
            sp.GetRequiredService<ITillSyncService>(),
            TimeSpan.FromMinutes(Math.Clamp(options.SyncMinutes, 1, 60)),
            outbox: sp.GetRequiredService<IOutboxSender>()));
        builder.Services.AddHostedService<SyncHostedService>();

        builder.Services.AddSingleton<RecoveryService>();

        builder.Services.AddSingleton<BackupService>();
        builder.Services.AddHostedService<BackupHostedService>();

        builder.Services.AddSingleton<TillHealthService>();

        builder.Services.AddSingleton<Jaldevio.Retail.Core.Staff.SignInService>();

        builder.Services.AddSingleton<IPrintTransportFactory, PrintTransportFactory>();
        builder.Services.AddSingleton<IPrinterDiscovery, PrinterDiscovery>();
        builder.Services.AddSingleton<ReceiptPrinting>();

        builder.Services.AddSingleton<TillSession>();
        builder.Services.AddSingleton<Navigator>();

        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddTransient<PairingViewModel>();
        builder.Services.AddTransient<SignInViewModel>();
        builder.Services.AddTransient<HomeViewModel>();
        builder.Services.AddTransient<StaffPinsViewModel>();
        builder.Services.AddTransient<SettingsViewModel>();
        builder.Services.AddTransient<SalesViewModel>();
        builder.Services.AddTransient<ShiftViewModel>();
        builder.Services.AddTransient<ReturnViewModel>();

        return builder.Build();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Waited for here: an await would return to a dispatcher that is shutting down and never
        // come back, leaving the log unflushed and the host undisposed.
        if (_host != null)
        {
            // Hosted services get three seconds to stop; a failure here must not stop the log
            // flush and mutex release below. Stopped off the UI thread, which is blocked meanwhile.
            try { Task.Run(() => _host.StopAsync(TimeSpan.FromSeconds(3))).GetAwaiter().GetResult(); } catch { }
            _host.Dispose();
        }

        Log.Information("Jaldevio Retail closed");
        Log.CloseAndFlush();

        // Release throws ApplicationException when this thread does not own the mutex, for example
        // when it was abandoned.
        try { _instance?.ReleaseMutex(); } catch (ApplicationException) { /* mutex already released or abandoned */ }
        _instance?.Dispose();

        base.OnExit(e);
    }
}
