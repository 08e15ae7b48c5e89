using LannoLin.Domain.Entities;

namespace LannoLin.Infrastructure.Updates;

/// <summary>
/// Central update & notification service: checks for releases and notifications,
/// tracks read notifications, downloads installers and launches them.
/// </summary>
public interface IAppUpdateService
{
    /// <summary>Current installed app version.</summary>
    string CurrentVersion { get; }

    /// <summary>Checks for available releases and notifications.</summary>
    Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default);

    /// <summary>Unread notification count.</summary>
    Task<int> GetUnreadCountAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns notifications, which are tracked as read or unread.
    /// </summary>
    Task<IReadOnlyList<AppNotification>> GetNotificationsAsync(CancellationToken ct = default);

    /// <summary>Marks a notification as read.</summary>
    Task MarkSeenAsync(Guid id, CancellationToken ct = default);

    /// <summary>Marks every notification as read.</summary>
    Task MarkAllSeenAsync(CancellationToken ct = default);

    /// <summary>The newest applicable release.</summary>
    Task<FeedRelease> GetAvailableUpdateAsync(CancellationToken ct = default);

    /// <summary>
    /// Lists past releases from the feed.
    /// </summary>
    Task<IReadOnlyList<FeedRelease>> GetReleaseHistoryAsync(CancellationToken ct = default);

    /// <summary>
    /// Fetches configuration from the remote source.
    /// </summary>
    Task<RemoteConfig> GetRemoteConfigAsync(CancellationToken ct = default);

    /// <summary>User preference: install updates automatically.</summary>
    Task<bool> GetAutoInstallAsync(CancellationToken ct = default);
    /// <summary>
    /// Stores the auto-install preference that GetAutoInstallAsync reads.
    /// </summary>
    Task SetAutoInstallAsync(bool value, CancellationToken ct = default);

    /// <summary>Downloads the installer for a release and returns the local path.</summary>
    Task<string> DownloadAsync(FeedRelease release, IProgress<double>? progress = null, CancellationToken ct = default);

    /// <summary>Returns the path of an already-downloaded, verified installer for the release.</summary>
    string GetVerifiedDownload(FeedRelease release);

    /// <summary>Backs up user data before an upgrade and returns the backup folder's path.</summary>
    string BackupBeforeUpdate(string targetVersion);

    /// <summary>Launches the installer once this process has exited, optionally relaunching the app.</summary>
    void LaunchInstallerAfterExit(string msiPath, bool relaunch, bool quiet);

    /// <summary>Called on app start to record the startup.</summary>
    Task RecordStartupAsync(CancellationToken ct = default);
}
