using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using LannoLin.Infrastructure.Licensing;

namespace LannoLin.Infrastructure.Updates;

/// <summary>
/// Checks the update server, installs updates and keeps notifications in sync with it.
///
/// The whole remote config flows through UpdateFeed: one signed document that carries the
/// business settings, the update, the release history and the messages for this install.
/// Applying it is saved in one go, so a feed is either fully applied or not at all.
/// </summary>
public sealed class AppUpdateService : IAppUpdateService
{
    public const string Product = "ellavan";

    // Internal AppSettings keys. This installation keeps its copy of the server data here,
    // so it keeps working when it is offline.
    private const string KeyRemote = "Remote.Config";          // feed.Config as JSON
    private const string KeyAvailable = "Update.Available";
    private const string KeyMandatory = "Update.Mandatory";
    private const string KeyHistory = "Update.History";
    private const string KeyAutoInstall = "Update.AutoInstall";
    private const string KeyLastVersion = "Update.LastRunVersion";
    private const string KeyLastCheck = "Update.LastCheckUtc";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IEllaVanDbContext _db;
    private readonly HttpClient _http;
    private readonly LicensingOptions _opt;
    private readonly AppPaths _paths;

    public AppUpdateService(IEllaVanDbContext db, LicensingOptions opt, AppPaths paths,
                            HttpClient? http = null)
    {
        _db = db;
        _opt = opt;
        _paths = paths;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public string CurrentVersion => _opt.AppVersion;

    // ------------------------------------------------------------------ settings kv

    private async Task<string?> GetAsync(string key, CancellationToken ct) =>
        (await _db.AppSettings.FirstOrDefaultAsync(s => s.BusinessId == null && s.Key == key, ct))?.Value;

    private async Task SetAsync(string key, string value, CancellationToken ct)
    {
        var row = await _db.AppSettings.FirstOrDefaultAsync(s => s.BusinessId == null && s.Key == key, ct);
        if (row == null) _db.AppSettings.Add(new AppSetting { Key = key, Value = value });
        else
        {
            row.Value = value;
            row.UpdatedAtUtc = DateTime.UtcNow;
        }
    }

    // ----------------------------------------------------------------- verification

    /// <summary>
    /// Verifies a signed document &mdash; the same "payload.signature" envelope the licence
    /// server uses, ECDSA P-256 over the payload. Signing is not encryption: the body is
    /// public, which is what a product feed is for. Safe against a forged or swapped update.
    /// Returns the payload bytes, or null.
    /// </summary>
    public static byte[]? VerifySignedDocument(string token, IEnumerable<string> publicKeysSpki)
    {
        try
        {
            string[] p = (token ?? string.Empty).Split('.');
            // Exactly one dot is accepted: a payload and a signature. Anything else is rejected
            // before any decoding.
            if (p.Length != 2) return null;

            byte[] payload = FromBase64Url(p[0]);
            byte[] signature = FromBase64Url(p[1]);

            // Each configured key is tried in turn and the first that verifies wins, so several
            // keys can be valid at once. With no keys, nothing verifies and the result is null.
            foreach (string spki in publicKeysSpki)
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
                // The signature must be the fixed-length r||s form, not DER; a DER-encoded
                // signature fails here even from the right key.
                if (ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                                     DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    return payload;
                }
            }
            return null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    private static byte[] FromBase64Url(string s)
    {
        string t = s.Replace('-', '+').Replace('_', '/');
        // Base64url drops the '=' padding; this restores it so the length is a multiple of four.
        // Example: 22 chars → (4 - 22 % 4) % 4 = 2 pads; 24 chars → 0.
        return Convert.FromBase64String(t + new string('=', (4 - t.Length % 4) % 4));
    }

    /// <summary>The verified feed, or null when the signature is bad or it is not for this app.</summary>
    public UpdateFeed? ParseFeed(string token)
    {
        byte[]? payload = VerifySignedDocument(token, _opt.PublicKeys.Values);
        if (payload == null) return null;

        UpdateFeed? feed;
        try { feed = JsonSerializer.Deserialize<UpdateFeed>(payload, Json); }
        catch (JsonException) { return null; }

        // A validly signed document for another product or of another type is still refused, so a
        // signed licence or a foreign feed cannot pass as this feed.
        if (feed == null || feed.Typ != "ellavan-feed" || feed.Product != Product) return null;
        // Feeds older than 30 days are refused, which stops an old signed feed being replayed.
        // Feeds dated more than 2 days ahead are also refused, which leaves room for some clock
        // skew.
        if (feed.IssuedAt < DateTime.UtcNow.AddDays(-30) || feed.IssuedAt > DateTime.UtcNow.AddDays(2))
            return null;

        return feed;
    }

    // -------------------------------------------------------------------- check

    /// <summary>Which template set this business uses &mdash; too small a data point to identify anyone.</summary>
    private async Task<string> CountryAsync(CancellationToken ct)
    {
        TaxRegime? regime = await _db.Businesses.OrderBy(b => b.CreatedAtUtc)
                                                .Select(b => b.TaxRegime).FirstOrDefaultAsync(ct);
        // Only the oldest business decides the country. With no business, regime is null and the
        // result is "IN".
        return regime == TaxRegime.UsSalesTax ? "US" : "IN";
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        UpdateFeed? feed;
        try
        {
            string baseUrl = _opt.ServerUrl.TrimEnd('/');
            string url = baseUrl + "/api/app/ellavan/feed?version="
                       + Uri.EscapeDataString(CurrentVersion)
                       + "&country=" + await CountryAsync(ct);

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The linked source adds a 20-second cap on top of the caller's token. The
            // HttpClient's own 10-minute timeout is sized for installer downloads, not for this
            // check.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            using HttpResponseMessage resp = await _http.SendAsync(req, cts.Token);

            if (!resp.IsSuccessStatusCode)
            {
                string why = $"Update server returned {(int)resp.StatusCode}.";
                // On failure the result comes from the last stored feed, so the UI keeps showing a
                // known update and the unread count while offline.
                return new UpdateCheckResult(false, why, await GetAvailableUpdateAsync(ct),
                                             false, await GetUnreadCountAsync(ct));
            }

            JsonElement body = await resp.Content.ReadFromJsonAsync<JsonElement>(cts.Token);
            // A missing "feed" property or a JSON null becomes an empty token, which verification
            // rejects. The result is then the "could not be verified" path, not an exception.
            string token = body.TryGetProperty("feed", out JsonElement f) ? f.GetString() ?? string.Empty
                                                                         : string.Empty;
            feed = ParseFeed(token);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                    or JsonException or NotSupportedException)
        {
            // Offline/TLS broken/invalid JSON: keep running on what we already know.
            return new UpdateCheckResult(false, "Offline — will check again later.",
                await GetAvailableUpdateAsync(ct), false, await GetUnreadCountAsync(ct));
        }

        if (feed == null)
        {
            return new UpdateCheckResult(false, "The update information could not be verified and was ignored.",
                await GetAvailableUpdateAsync(ct), false, await GetUnreadCountAsync(ct));
        }

        // Apply before announcing success &mdash; the settings this install uses must be
        // exactly what the feed says, even when the update URL matches what we already have.
        await ApplyFeedAsync(feed, ct);

        string detail = feed.UpdateAvailable
            ? "Version " + feed.Latest.Version + " is available."
            : "You have the latest version.";
        return new UpdateCheckResult(true, detail,
            feed.UpdateAvailable ? feed.Latest : null, feed.Mandatory,
            await GetUnreadCountAsync(ct));
    }

    /// <summary>
    /// Applies a verified feed to this installation: the local copy of the remote settings,
    /// the release history, the cached update, and the notification mirror. Saved once.
    /// </summary>
    public async Task ApplyFeedAsync(UpdateFeed feed, CancellationToken ct = default)
    {
        await SetAsync(KeyRemote, JsonSerializer.Serialize(feed.Config, Json), ct);
        await SetAsync(KeyHistory, JsonSerializer.Serialize(feed.History, Json), ct);

        // An empty string here means no update. GetAvailableUpdateAsync treats blank as null.
        await SetAsync(KeyAvailable, feed.UpdateAvailable && feed.Latest != null
            ? JsonSerializer.Serialize(feed.Latest, Json) : string.Empty, ct);
        await SetAsync(KeyMandatory, feed.Mandatory ? "true" : "false", ct);
        await SetAsync(KeyLastCheck, DateTime.UtcNow.ToString("O"), ct);

        // ---- notification mirror: the server decides which messages reach this install,
        //      so the local table is a dumb copy of what the feed sent.
        var serverIds = feed.Notifications.Select(n => n.Id).ToHashSet();
        List<AppNotification> existing = await _db.AppNotifications
            .Where(n => n.Source == "server").ToListAsync(ct);

        // Only rows with Source "server" are removed. Local "app" rows such as update and
        // installed notices are not touched by this pass.
        foreach (AppNotification gone in existing.Where(n => !serverIds.Contains(n.ExternalId)))
            _db.AppNotifications.Remove(gone);

        foreach (FeedNotification n in feed.Notifications)
        {
            // Matching is by ExternalId. If the feed carries duplicate ids, only the first insert
            // is tracked and the second also adds a row, since the match runs against existing
            // only.
            AppNotification? ex = existing.FirstOrDefault(e => e.ExternalId == n.Id);
            if (ex == null)
            {
                _db.AppNotifications.Add(new AppNotification
                {
                    ExternalId = n.Id, Kind = n.Kind, Title = n.Title, Body = n.Body,
                    Link = n.Link, Source = "server",
                    PublishedAtUtc = n.PublishedAt, ExpiresAtUtc = n.ExpiresAt,
                });
            }
            else
            {
                // Re-sent because it changed: reset the expiry. Seen-state stays with this
                // install on purpose — the expiry is the re-announce mechanism, not "unread".
                ex.Kind = n.Kind;
                ex.Title = n.Title;
                ex.Body = n.Body;
                ex.Link = n.Link;
                ex.ExpiresAtUtc = n.ExpiresAt;
            }
        }

        // ---- the "update available" notification tracks the cached release
        List<AppNotification> updateRows = await _db.AppNotifications
            .Where(n => n.Kind == "update").ToListAsync(ct);
        // The ExternalId encodes the version, so a newer release replaces the old notice instead
        // of adding a second one. Without an update, every "update" row is removed.
        string? wanted = feed.UpdateAvailable && feed.Latest != null ? "update-" + feed.Latest.Version : null;

        foreach (AppNotification stale in updateRows.Where(u => u.ExternalId != wanted))
            _db.AppNotifications.Remove(stale);

        // If a row for this version already exists, it is kept as it is, so its seen-state
        // survives repeated checks.
        if (wanted != null && updateRows.All(u => u.ExternalId != wanted))
        {
            _db.AppNotifications.Add(new AppNotification
            {
                ExternalId = wanted, Kind = "update", Source = "app",
                PublishedAtUtc = feed.Latest!.PublishedAt,
                Title = "Update available: LannoLin " + feed.Latest.Version
                      + (feed.Mandatory ? " (required)" : string.Empty),
                Body = ((feed.Latest.Title + "\n\n" + feed.Latest.Notes).Trim()),
            });
        }

        // All changes above go through one SaveChangesAsync. If that throws, nothing from this
        // feed is stored.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Called once at start-up. If the running version differs from the one recorded,
    /// the update just finished: announce what changed, then drop the stale
    /// "update available" notification (the feed's later ApplyFeedAsync recreates it if this
    /// is not the newest release).
    /// </summary>
    public async Task RecordStartupAsync(CancellationToken ct = default)
    {
        string? last = await GetAsync(KeyLastVersion, ct);
        // A first run has no recorded version, so it only records the version and announces
        // nothing.
        if (last == CurrentVersion) return;

        if (!string.IsNullOrEmpty(last))
        {
            IReadOnlyList<FeedRelease> history = await GetReleaseHistoryAsync(ct);
            FeedRelease? rel = history.FirstOrDefault(h => h.Version == CurrentVersion);

            string id = "installed-" + CurrentVersion;
            // The check by id keeps the notice from being added twice if start-up runs again
            // before the version is saved.
            if (!await _db.AppNotifications.AnyAsync(n => n.ExternalId == id, ct))
            {
                _db.AppNotifications.Add(new AppNotification
                {
                    ExternalId = id, Kind = "installed", Source = "app",
                    Title = "Updated to LannoLin " + CurrentVersion,
                    Body = rel != null ? ("What's new:\n" + rel.Notes).Trim()
                                       : "LannoLin was updated. Your data was kept.",
                });
            }

            foreach (AppNotification u in await _db.AppNotifications.Where(n => n.Kind == "update").ToListAsync(ct))
                _db.AppNotifications.Remove(u);
            // The cached release was for the version now running or older. It is cleared so
            // nothing offers it until the next check.
            await SetAsync(KeyAvailable, string.Empty, ct);
        }

        await SetAsync(KeyLastVersion, CurrentVersion, ct);
        await _db.SaveChangesAsync(ct);
    }

    // -------------------------------------------------------------- notifications

    public async Task<int> GetUnreadCountAsync(CancellationToken ct = default)
    {
        DateTime now = DateTime.UtcNow;
        return await _db.AppNotifications.CountAsync(n =>
            !n.IsSeen && (n.ExpiresAtUtc == null || n.ExpiresAtUtc > now), ct);
    }

    /// <summary>Unseen first, then seen; within each, updates pinned to the top.</summary>
    public async Task<IReadOnlyList<AppNotification>> GetNotificationsAsync(CancellationToken ct = default)
    {
        DateTime now = DateTime.UtcNow;
        List<AppNotification> all = await _db.AppNotifications
            .Where(n => n.ExpiresAtUtc == null || n.ExpiresAtUtc > now)
            .ToListAsync(ct);
        // false sorts before true, so unseen rows come first, and within each group Kind "update"
        // comes before the rest. The sorting happens in memory after the query.
        return all.OrderBy(n => n.IsSeen).ThenBy(n => n.Kind != "update")
                  .ThenByDescending(n => n.PublishedAtUtc).ToList();
    }

    public async Task MarkSeenAsync(Guid id, CancellationToken ct = default)
    {
        AppNotification? n = await _db.AppNotifications.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (n == null || n.IsSeen) return;
        n.IsSeen = true;
        n.SeenAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task MarkAllSeenAsync(CancellationToken ct = default)
    {
        foreach (AppNotification n in await _db.AppNotifications.Where(x => !x.IsSeen).ToListAsync(ct))
        {
            n.IsSeen = true;
            n.SeenAtUtc = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<FeedRelease?> GetAvailableUpdateAsync(CancellationToken ct = default)
    {
        string? raw = await GetAsync(KeyAvailable, ct);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            FeedRelease? r = JsonSerializer.Deserialize<FeedRelease>(raw, Json);
            // A stored release that is not newer than the running version is hidden, for example
            // after a manual upgrade.
            return r != null && CompareVersions(r.Version, CurrentVersion) > 0 ? r : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The release history the last verified feed carried (one entry per release).</summary>
    public async Task<IReadOnlyList<FeedRelease>> GetReleaseHistoryAsync(CancellationToken ct = default)
    {
        string? raw = await GetAsync(KeyHistory, ct);
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<FeedRelease>();
        try { return JsonSerializer.Deserialize<List<FeedRelease>>(raw, Json) ?? new List<FeedRelease>(); }
        catch (JsonException) { return Array.Empty<FeedRelease>(); }
    }

    // -------------------------------------------------------------- remote settings

    public async Task<RemoteConfig> GetRemoteConfigAsync(CancellationToken ct = default)
    {
        string? raw = await GetAsync(KeyRemote, ct);
        if (string.IsNullOrWhiteSpace(raw)) return RemoteConfig.Default;

        try
        {
            var doc = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(raw, Json)
                      ?? new Dictionary<string, JsonElement>();

            HashSet<string> disabled = doc.TryGetValue("disabled_features", out var d)
                && d.ValueKind == JsonValueKind.Array
                ? d.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToHashSet()
                : new HashSet<string>();

            string banner = doc.TryGetValue("banner", out var b) && b.ValueKind == JsonValueKind.String
                ? b.GetString() ?? string.Empty : string.Empty;

            // The value is clamped, so 0 becomes 1 and 500 becomes 72. A missing or non-integer
            // value becomes 6.
            int hours = doc.TryGetValue("update_check_hours", out var h) && h.TryGetInt32(out int n)
                ? Math.Clamp(n, 1, 72) : 6;

            return new RemoteConfig(disabled, banner, hours);
        }
        catch (JsonException) { return RemoteConfig.Default; }
    }

    public async Task<bool> GetAutoInstallAsync(CancellationToken ct = default) =>
        await GetAsync(KeyAutoInstall, ct) != "false";

    public async Task SetAutoInstallAsync(bool value, CancellationToken ct = default)
    {
        await SetAsync(KeyAutoInstall, value ? "true" : "false", ct);
        await _db.SaveChangesAsync(ct);
    }

    // -------------------------------------------------------------- download/install

    private string InstallerPath(FeedRelease r) =>
        Path.Combine(_paths.UpdatesFolder, "LannoLin-" + SafeVersion(r.Version) + ".msi");

    /// <summary>
    /// Only digits and dots are kept, so a version from the feed cannot add path separators to file
    /// names. For example, "1.2.3-beta" becomes "1.2.3".
    /// </summary>
    private static string SafeVersion(string v) => new(v.Where(ch => char.IsDigit(ch) || ch == '.').ToArray());

    private static string Sha256Of(string path)
    {
        using FileStream s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    /// <summary>The already-downloaded installer for this release, verified, or null.</summary>
    public string? GetVerifiedDownload(FeedRelease release)
    {
        string path = InstallerPath(release);
        return File.Exists(path) && Sha256Of(path).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)
            ? path
            : null;
    }

    public async Task<string> DownloadAsync(FeedRelease release, IProgress<double>? progress = null,
                                            CancellationToken ct = default)
    {
        if (!Uri.TryCreate(release.Url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("The update link is not secure (https required).");
        // The checksum is checked before any network use, so a release without a 64-hex SHA-256 is
        // never downloaded.
        if (!Regex.IsMatch(release.Sha256 ?? string.Empty, "^[0-9a-fA-F]{64}$"))
            throw new InvalidOperationException("The update has no valid checksum.");

        string? cached = GetVerifiedDownload(release);
        // A file that is already present and matches the hash is reused without downloading again.
        if (cached != null) { progress?.Report(1.0); return cached; }

        Directory.CreateDirectory(_paths.UpdatesFolder);
        string final = InstallerPath(release), part = final + ".part";

        using (HttpResponseMessage resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            // When the server sends no length, the feed's Size is used. Progress is reported only
            // when the total is positive and is capped at 1.0.
            long? total = resp.Content.Headers.ContentLength ?? release.Size;

            await using Stream src = await resp.Content.ReadAsStreamAsync(ct);
            // The file is written to ".part" so a partial or unverified file never carries the
            // final name that GetVerifiedDownload looks for.
            await using FileStream dst = File.Create(part);
            byte[] buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                if (total is > 0) progress?.Report(Math.Min(1.0, done / (double)total.Value));
            }
        }

        // The hash is checked after the using block, once the streams are closed and the file is
        // fully flushed.
        if (!Sha256Of(part).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidOperationException(
                "The downloaded update failed its security check and was deleted. It will be downloaded again later.");
        }

        // The rename happens only after the hash matches. overwrite replaces any earlier file of
        // the same name.
        File.Move(part, final, overwrite: true);
        // Other versions' installers are stale once this one is in place.
        foreach (string old in Directory.GetFiles(_paths.UpdatesFolder, "LannoLin-*.msi").Where(p => p != final))
            TryDelete(old);

        progress?.Report(1.0);
        return final;
    }

    /// <summary>
    /// Hot-copies the local database so a bad update can be recovered from. Taken through
    /// SQLite's own online backup &mdash; never a plain file copy, which could be inconsistent
    /// while the database is still open.
    /// </summary>
    public string BackupBeforeUpdate(string targetVersion)
    {
        Directory.CreateDirectory(_paths.UpdatesFolder);
        string dest = Path.Combine(_paths.UpdatesFolder,
            $"before-update-to-{SafeVersion(targetVersion)}-{DateTime.Now:yyyyMMdd-HHmmss}.db");

        // Opening the source read-only without pooling means no pooled connection keeps either
        // file locked after the backup.
        using (var src = new SqliteConnection("Data Source=" + _paths.DatabasePath + ";Mode=ReadOnly;Pooling=False"))
        using (var dst = new SqliteConnection("Data Source=" + dest + ";Pooling=False"))
        {
            src.Open();
            dst.Open();
            src.BackupDatabase(dst);
        }

        // Keep only the most recent few pre-update backups.
        foreach (string old in Directory.GetFiles(_paths.UpdatesFolder, "before-update-*.db")
                                        .OrderByDescending(File.GetCreationTimeUtc).Skip(3))
            TryDelete(old);

        return dest;
    }

    /// <summary>
    /// Runs the installer from a helper script that waits for this process to exit first:
    /// the running exe and this database must be released before the MSI can replace them.
    /// quiet → /quiet, else /passive (a visible progress bar).
    /// </summary>
    public void LaunchInstallerAfterExit(string msiPath, bool relaunch, bool quiet)
    {
        string runningExe = Environment.ProcessPath ?? string.Empty;
        string installedExe = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "LannoLin", "LannoLin.exe");

        string log = Path.Combine(_paths.UpdatesFolder, "install.log");
        string uiFlag = quiet ? "/quiet" : "/passive";
        int pid = Environment.ProcessId;

        string script = Path.Combine(_paths.UpdatesFolder, "apply-update.cmd");
        // The script polls the task list every second until this process id is gone, so msiexec
        // starts only after the exe and the database are released.
        File.WriteAllText(script, string.Concat(
            "@echo off\r\n",
            $":wait\r\ntasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n",
            $"msiexec /i \"{msiPath}\" {uiFlag} /norestart /l*v \"{log}\"\r\n",
            relaunch ? $"if exist \"{installedExe}\" (start \"\" \"{installedExe}\") else (start \"\" \"{runningExe}\")\r\n"
                     : string.Empty));

        var psi = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        Process.Start(psi);
    }

    private static void TryDelete(string path)
    {
        // Stale installers and backups are best effort, so a file in use is left in place rather
        // than failing the update.
        try { File.Delete(path); } catch { /* in use — let the OS clean it up later */ }
    }

    /// <summary>-1 if a &lt; b, 0 if equal, 1 if a &gt; b. Dotted-numeric compare.</summary>
    public static int CompareVersions(string a, string b)
    {
        // Parts that are not numbers count as 0, and at least three positions are compared. So
        // "1.2" equals "1.2.0" and "1.2-x" compares like "1.0".
        int[] pa = (a ?? "").Split('.').Select(x => int.TryParse(x, out int v) ? v : 0).ToArray();
        int[] pb = (b ?? "").Split('.').Select(x => int.TryParse(x, out int v) ? v : 0).ToArray();
        for (int i = 0; i < Math.Max(3, Math.Max(pa.Length, pb.Length)); i++)
        {
            int da = i < pa.Length ? pa[i] : 0;
            int db = i < pb.Length ? pb[i] : 0;
            // Each part is a non-negative int, so the subtraction cannot overflow, and Sign turns
            // it into -1, 0 or 1.
            if (da != db) return Math.Sign(da - db);
        }
        return 0;
    }
}
