/*
 * Starts the desktop app. It switches to a dark theme when Windows says apps should not use the
 * light theme, loads optional JSON settings, and builds per-user data, backup and log paths under
 * local application data. It then sets up a daily rolling file log, installs handlers for UI and
 * task exceptions, builds the DI container, initializes the database and opens the main window.
 * The static Services and DatabasePath set during startup are read again by the crash handler and
 * by OnExit. On exit, OnExit may schedule an update, run an optional encrypted backup, and then
 * flush the log and dispose the container, in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application;
using LannoLin.Application.Interfaces;
using LannoLin.Database;
using LannoLin.Desktop.Services;
using LannoLin.Desktop.ViewModels;
using LannoLin.Infrastructure;
using LannoLin.Infrastructure.Backup;
using LannoLin.Infrastructure.Updates;
using Microsoft.Win32;
using Serilog;
using Serilog.Events;

namespace LannoLin.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set once in OnStartup and null! until then, so code that may run earlier uses
    /// null-conditional access, as the crash handler does.
    /// </summary>
    public static ServiceProvider Services { get; private set; } = null!;
    public static string DatabasePath { get; private set; } = string.Empty;
    public static string BackupDirectory { get; private set; } = string.Empty;
    /// <summary>
    /// Reentrancy guard: while the bug report is showing, another UI exception falls through to the
    /// plain message box instead of opening a second report.
    /// </summary>
    private bool _showingCrash;

    /// <summary>
    /// Exceptions thrown after the first await can't reach a caller from async void, which is why
    /// the startup steps below sit in their own try block.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Follow Windows' current light/dark setting.
        ApplyWindowsSystemTheme();

        // The second argument marks the JSON file optional, so a missing file leaves every setting
        // at the defaults below.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", true)
            .Build();

        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValvaFen", "LannoLin");
        // Creates the data root before the database, backup and log paths under it are used;
        // nothing happens if it already exists.
        Directory.CreateDirectory(root);
        var databaseFile = configuration["LannoLin:DatabaseFileName"] ?? "lannolin.db";
        var backupFolder = configuration["LannoLin:BackupFolderName"] ?? "Backups";
        var logFolder = configuration["LannoLin:LogFolderName"] ?? "Logs";
        DatabasePath = Path.Combine(root, databaseFile);
        BackupDirectory = Path.Combine(root, backupFolder);
        // The dash before the extension is where the daily rolling sink inserts each file's day
        // stamp.
        var logDir = Path.Combine(root, logFolder, "lannolin-.log");

        // Keeps up to 30 daily files, each capped at 1,073,741,824 bytes (1 GiB).
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(logDir, rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30, fileSizeLimitBytes: 1_073_741_824,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // --- Global crash handling ---
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled UI exception");
            // Marking the exception handled stops WPF from ending the process.
            args.Handled = true;            // keep the app running
            try
            {
                // Services is still null if the failure happens before the container is built, so
                // control falls to the message box.
                var vm = Services?.GetService<MainViewModel>();
                if (vm != null && !_showingCrash)
                {
                    _showingCrash = true;
                    try { vm.ShowBugReport(args.Exception); }
                    finally { _showingCrash = false; }
                    // Returns only after a bug report succeeds; if the dialog itself throws, the
                    // error is logged and the message box is shown instead.
                    return;
                }
            }
            catch (Exception dialogEx) { Log.Error(dialogEx, "Crash dialog failed"); }
            System.Windows.MessageBox.Show("An unexpected error occurred:\n" + args.Exception.Message,
                "LannoLin", MessageBoxButton.OK, MessageBoxImage.Error);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception");
            // Marking it observed means the exception is only logged.
            args.SetObserved();
        };

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddEllaVanDatabase(DatabasePath);
        services.AddEllaVanApplication();
        services.AddEllaVanInfrastructure(new AppPaths(root) { DatabasePath = DatabasePath });
        services.AddSingleton<UpdateManager>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
        // Fills the static Services that the crash handler and OnExit depend on.
        Services = services.BuildServiceProvider();

        try
        {
            // The database must be ready before the window is shown and the view model loads data.
            await Services.InitializeDatabaseAsync();
            var window = Services.GetRequiredService<MainWindow>();
            var vm = Services.GetRequiredService<MainViewModel>();
            window.DataContext = vm;
            window.Show();
            // Runs after Show, so the window is already visible while the initial data loads.
            await vm.InitializeAsync();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Startup failed");
            // Flushes before the blocking message box so the fatal entry reaches disk even if the
            // process is killed while the box is open.
            Log.CloseAndFlush();
            System.Windows.MessageBox.Show(
                $"LannoLin could not start:\n{ex.Message}\n\n" +
                $"A log was saved in:\n{Path.Combine(Path.GetDirectoryName(DatabasePath)!, "Logs")}\n\n" +
                "Please send this log to Contoso Labs support (support.contoso.example/contact).",
                "LannoLin", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed start; OnExit still runs afterwards.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Wrapped in its own try, so a failure here is logged and does not skip the backup.
        try { Services?.GetService<UpdateManager>()?.OnAppExit(); }
        catch (Exception ex) { Log.Warning(ex, "Scheduling update on exit failed"); }
        // Best-effort auto Protected backup on exit (if the user enabled it)
        try
        {
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IEllaVanDbContext>();
            var auto = db.AppSettings.FirstOrDefault(s => s.Key == "Backup.AutoOnExit")?.Value;
            var protectedPass = db.AppSettings.FirstOrDefault(s => s.Key == "Backup.ProtectedPassphrase")?.Value;
            // The backup runs only when the flag parses as true and a stored passphrase is
            // present.
            if (bool.TryParse(auto, out var enabled) && enabled && !string.IsNullOrWhiteSpace(protectedPass))
            {
                var retention = scope.ServiceProvider.GetRequiredService<IBackupRetentionService>();
                var service = scope.ServiceProvider.GetRequiredService<IBackupService>();
                // The stored value is Base64 text; it is decoded and unprotected to get the
                // passphrase, and bad Base64 throws into the catch below.
                var pass = retention.UnprotectOAuthToken(Convert.FromBase64String(protectedPass));
                // OnExit can't await, so the app blocks here until the backup completes.
                service.CreateLocalEncryptedBackupAsync(DatabasePath, BackupDirectory, pass).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex) { Log.Warning(ex, "On-exit auto-backup failed"); }
        // Closed after the warnings above so they are written out.
        Log.CloseAndFlush();
        Services?.Dispose();
        base.OnExit(e);
    }

    private static void ApplyWindowsSystemTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            // Windows stores 0 here for dark mode; a missing key or value keeps the default light
            // resources.
            if (value is int light && light == 0)
            {
                var merged = System.Windows.Application.Current.Resources.MergedDictionaries;
                // The current design-system dictionary is removed so the dark one replaces it
                // instead of sitting alongside it.
                var existing = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains(
                    "DesignSystem") == true);
                if (existing != null)
                {
                    merged.Remove(existing);
                }
                // Inserted at index 0, so dictionaries merged later still win for matching keys.
                merged.Insert(0, new ResourceDictionary
                {
                    Source = new Uri("Themes/DesignSystem.Dark.xaml", UriKind.Relative)
                });
            }
        }
        catch
        {
            // Theme detection must never prevent startup.
        }
    }
}
