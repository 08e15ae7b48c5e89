/*
 * Drives the application-update workflow and exposes its state as bindable properties for the UI.
 * Every operation opens its own DI scope and resolves IAppUpdateService there, so no service
 * instance outlives a call. StartAsync loads the version, config, auto-install setting and pending
 * update, then runs a first check and starts a timer that repeats CheckNowAsync. A check may start
 * a background download; InstallNow or OnAppExit then call PrepareInstall, which backs up data and
 * schedules the installer. The remote config is kept in a static property, so IsOff answers for
 * the whole process.
 */
using System.IO;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Desktop.ViewModels;
using LannoLin.Infrastructure.Updates;
using Serilog;

namespace LannoLin.Desktop.Services;

/// <summary>
/// Keeps every update feature on by default.
/// Features can be switched off centrally from the remote config.
/// </summary>
public sealed class UpdateManager : BaseViewModel
{
    /// <summary>Message shown to the user when a feature has been switched off centrally.</summary>
    public const string OffMessage =
        "This feature is temporarily switched off by Northwind Works while a fix is prepared. " +
        "It will come back automatically.";

    /// <summary>
    /// Holds RemoteConfig.Default until the first successful config fetch replaces it through
    /// ApplyConfig.
    /// </summary>
    public static RemoteConfig Config { get; private set; } = RemoteConfig.Default;

    public static bool IsOff(string feature) => Config.IsDisabled(feature);

    private readonly IServiceProvider _services;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set once the installer has been scheduled, so a later exit does not schedule it a second
    /// time.
    /// </summary>
    private bool _installScheduled;

    public UpdateManager(IServiceProvider services)
    {
        _services = services;
    }

    // --- observable state ---

    public string CurrentVersion { get; private set; } = string.Empty;

    private FeedRelease? _available;
    public FeedRelease? Available
    {
        get => _available;
        // HasUpdate is derived, so its change is raised here whenever Available actually changes.
        private set { if (SetProperty(ref _available, value)) OnPropertyChanged(nameof(HasUpdate)); }
    }
    public bool HasUpdate => Available != null;

    private bool _mandatory;
    public bool Mandatory { get => _mandatory; private set => SetProperty(ref _mandatory, value); }

    private double _progress;
    public double DownloadProgress { get => _progress; private set => SetProperty(ref _progress, value); }

    private bool _downloading;
    public bool IsDownloading { get => _downloading; private set => SetProperty(ref _downloading, value); }

    private string _status = string.Empty;
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    private string? _readyPath;
    public string? ReadyInstallerPath
    {
        get => _readyPath;
        private set { if (SetProperty(ref _readyPath, value)) OnPropertyChanged(nameof(IsReady)); }
    }
    public bool IsReady => ReadyInstallerPath != null;

    private int _unread;
    public int UnreadCount
    {
        get => _unread;
        private set { if (SetProperty(ref _unread, value)) OnPropertyChanged(nameof(HasUnread)); }
    }
    public bool HasUnread => UnreadCount > 0;

    private string _banner = string.Empty;
    public string Banner
    {
        get => _banner;
        private set { if (SetProperty(ref _banner, value)) OnPropertyChanged(nameof(HasBanner)); }
    }
    public bool HasBanner => !string.IsNullOrWhiteSpace(Banner);

    private bool _autoInstall = true;
    public bool AutoInstall { get => _autoInstall; private set => SetProperty(ref _autoInstall, value); }

    /// <summary>Raised whenever notifications or the banner change (so the MainWindow can refresh).</summary>
    public event Action? NotificationsChanged;

    // --- lifecycle ---

    public async Task StartAsync()
    {
        // Any failure here is only logged; the timer below is still created, so checks keep
        // running later.
        try
        {
            using (var scope = _services.CreateScope())
            {
                var svc = scope.ServiceProvider.GetRequiredService<IAppUpdateService>();

                CurrentVersion = svc.CurrentVersion;
                await svc.RecordStartupAsync();

                var config = await svc.GetRemoteConfigAsync();
                // Sets Config and Banner; the timer does not exist yet, so its interval is taken
                // from Config when it is created below.
                ApplyConfig(config);

                AutoInstall = await svc.GetAutoInstallAsync();

                Available = await svc.GetAvailableUpdateAsync();
                // Reuses an installer that was already downloaded and verified, so no new download
                // starts for it.
                if (Available != null)
                    ReadyInstallerPath = svc.GetVerifiedDownload(Available);

                UnreadCount = await svc.GetUnreadCountAsync();
            }

            NotificationsChanged?.Invoke();

            // Check now, and again every few hours while the app stays open
            await CheckNowAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update manager start failed");
        }

        // The interval follows the most recent config; with UpdateCheckHours of 6 the check
        // repeats every six hours, and ApplyConfig changes it on later checks.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(Config.UpdateCheckHours) };
        _timer.Tick += async (_, _) => await CheckNowAsync();
        _timer.Start();
    }

    private void ApplyConfig(RemoteConfig cfg)
    {
        Config = cfg;
        Banner = cfg.Banner;
        if (_timer != null)
            _timer.Interval = TimeSpan.FromHours(cfg.UpdateCheckHours);
    }

    // --- check / download ---

    public async Task CheckNowAsync()
    {
        try
        {
            Status = "Checking for updates…";

            UpdateCheckResult result;
            using (var scope = _services.CreateScope())
            {
                var svc = scope.ServiceProvider.GetRequiredService<IAppUpdateService>();
                // The config is fetched on every check, so banner changes and features switched
                // off centrally take effect without a restart.
                result = await svc.CheckAsync();

                var config = await svc.GetRemoteConfigAsync();
                ApplyConfig(config);

                // Falls back to the pending update the service already knows about when this check
                // reports none.
                Available = result.Available ?? await svc.GetAvailableUpdateAsync();
                Mandatory = result.Mandatory;
                if (Available != null)
                    ReadyInstallerPath = svc.GetVerifiedDownload(Available);

                UnreadCount = await svc.GetUnreadCountAsync();
                // Pending bug reports are flushed on the same schedule as the update check.
                await scope.ServiceProvider.GetRequiredService<IBugReportService>().FlushPendingAsync();
            }

            // The background download that may follow needs an update, no ready installer,
            // auto-install or a mandatory update, and "auto_update" not switched off; it runs
            // without being awaited.
            Status = result.Message;
            NotificationsChanged?.Invoke();

            // Download silently in the background when auto-update is on (or mandatory)
            if (Available != null && ReadyInstallerPath == null && (AutoInstall || Mandatory) && !IsOff("auto_update"))
                _ = DownloadAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check failed");
            Status = "Could not check for updates. Will try again later.";
        }
    }

    public async Task DownloadAsync()
    {
        // Guards against a second concurrent download; the flag is cleared in finally whatever the
        // outcome.
        if (Available == null || IsDownloading) return;
        try
        {
            IsDownloading = true;
            Status = $"Downloading version {Available.Version}…";

            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IAppUpdateService>();
            // Progress<T> posts each report to the context it was created on, so DownloadProgress
            // is updated there.
            var path = await svc.DownloadAsync(Available, new Progress<double>(p => DownloadProgress = p));
            ReadyInstallerPath = path;

            // The wording depends on whether the update installs by itself when the app closes.
            Status = AutoInstall
                ? $"Version {Available.Version} is ready. It installs when you close LannoLin, or click Restart & update."
                : $"Version {Available.Version} is ready to install.";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update download failed");
            // An InvalidOperationException message is shown to the user as it is; any other
            // failure gets a generic retry message.
            Status = ex is InvalidOperationException ? ex.Message : "Download failed. It will be retried later.";
        }
        finally
        {
            IsDownloading = false;
        }
    }

    /// <summary>Backs up → starts installer → closes the app. Returns false if there is nothing to install.</summary>
    public bool InstallNow()
    {
        // Both an update and a downloaded installer are required.
        if (Available == null || ReadyInstallerPath == null) return false;
        // The app is shut down only after the installer was scheduled; on failure it stays open
        // with the error in Status.
        if (!PrepareInstall(quiet: false, relaunch: true)) return false;
        System.Windows.Application.Current.Shutdown();
        return true;
    }

    /// <summary>Called while the app is closing. Installs silently in the background if "install on close" is on.</summary>
    public void OnAppExit()
    {
        // Does nothing when InstallNow already scheduled the installer or nothing is downloaded.
        if (_installScheduled || ReadyInstallerPath == null || Available == null) return;
        // On exit the install runs only with auto-install on or a mandatory update, and never
        // while "auto_update" is switched off.
        if (!AutoInstall && !Mandatory) return;
        if (IsOff("auto_update")) return;
        PrepareInstall(quiet: true, relaunch: false);
    }

    /// <summary>
    /// Callers must have checked that Available and ReadyInstallerPath are not null, which the
    /// null-forgiving operators rely on. The backup runs first; if it throws, the installer is not
    /// launched and false is returned.
    /// </summary>
    private bool PrepareInstall(bool quiet, bool relaunch)
    {
        try
        {
            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IAppUpdateService>();

            // Protect the data — snapshot everything so they can never be trapped after an update
            var backup = svc.BackupBeforeUpdate(Available!.Version);
            Log.Information("Backup before update to {Version}: {Path}", Available.Version, backup);

            svc.LaunchInstallerAfterExit(ReadyInstallerPath!, relaunch, quiet);
            _installScheduled = true;
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not start the update");
            Status = "Could not start the update: " + ex.Message;
            return false;
        }
    }

    // --- settings ---

    public async Task SetAutoInstallAsync(bool value)
    {
        // The setting is stored before the property changes, so a failed save leaves AutoInstall
        // unchanged and the exception reaches the caller.
        using var scope = _services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IAppUpdateService>().SetAutoInstallAsync(value);
        AutoInstall = value;

        // Turning auto-install on starts downloading a pending update right away instead of
        // waiting for the next check.
        if (value && Available != null && ReadyInstallerPath == null)
            _ = DownloadAsync();
    }

    public async Task RefreshUnreadAsync()
    {
        using var scope = _services.CreateScope();
        // Lets callers refresh the badge count without a full update check.
        UnreadCount = await scope.ServiceProvider.GetRequiredService<IAppUpdateService>().GetUnreadCountAsync();
    }
}
