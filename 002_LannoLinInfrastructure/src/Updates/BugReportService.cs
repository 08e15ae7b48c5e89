using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Infrastructure.Licensing;

namespace LannoLin.Infrastructure.Updates;

/// <summary>
/// Collects a support report - a user's own words plus technical context -
/// and sends it to the operator's server at <c>LicensingOptions.ServerUrl</c>.
/// When the server cannot be reached the report is saved to disk and sent later.
/// </summary>
public sealed class BugReportService : IBugReportService
{
    private readonly IEllaVanDbContext _db;
    private readonly ILicenseService _license;
    private readonly LicensingOptions _opt;
    private readonly AppPaths _paths;
    private readonly HttpClient _http;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public BugReportService(IEllaVanDbContext db, ILicenseService license, LicensingOptions opt, AppPaths paths,
        HttpClient? http = null)
    {
        _db = db;
        _license = license;
        _opt = opt;
        _paths = paths;
        // A client made here is never disposed; a caller-supplied client keeps its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    private string Endpoint => _opt.ServerUrl.TrimEnd('/') + "/api/app/ellavan/bug-reports";

    /// <summary>Reports waiting on disk to be sent on a later start.</summary>
    public int PendingCount =>
        Directory.Exists(_paths.PendingReportsFolder) ? Directory.GetFiles(_paths.PendingReportsFolder, "*.json").Length : 0;

    /// <summary>
    /// Stable fingerprint per bug - exception type plus the top few frames,
    /// source lines stripped so rebuilds with moved lines stay grouped.
    /// </summary>
    public static string? Signature(Exception? ex)
    {
        if (ex is null) { return null; }
        var root = ex;
        while (root.InnerException is not null) { root = root.InnerException; }
        // Only the innermost exception's frames count, trimmed of " in file:line" and limited to
        // the first four "at " lines, so the same fault from different call paths deep below still
        // groups together.
        var frames = (root.StackTrace ?? string.Empty).Split('\n')
            .Select(l => System.Text.RegularExpressions.Regex.Replace(l.Trim(), @" in .*$", string.Empty))
            .Where(l => l.StartsWith("at ", StringComparison.Ordinal))
            .Take(4);
        var raw = root.GetType().FullName + "|" + string.Join("|", frames);
        // Sixteen hex characters are the first 8 bytes of the SHA-256, enough to group reports
        // without sending the raw stack text.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// The most recent log lines - what the app was doing right before the
    /// problem. Bounded so we never ship the whole file, with e-mail addresses
    /// masked. Opens with shared read access because the logging sink still
    /// holds the file open for this very session. Tolerates a missing/locked file.
    /// </summary>
    public string? ReadLogExcerpt(int maxLines = 150)
    {
        try
        {
            if (!Directory.Exists(_paths.LogsFolder)) { return null; }
            var latest = new DirectoryInfo(_paths.LogsFolder).GetFiles("*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (latest is null) { return null; }
            // FileShare.Delete as well as ReadWrite so a log rollover that deletes or renames the
            // file does not fail this read.
            using var s = new FileStream(latest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(s);
            var buf = new Queue<string>();
            string? line;
            while ((line = r.ReadLine()) is not null)
            {
                // Masking runs before the line enters the buffer, so no unmasked address is ever
                // held or returned.
                buf.Enqueue(System.Text.RegularExpressions.Regex.Replace(line, @"[\w.+-]+@[\w-]+\.[\w.]+", "[email]"));
                // The queue keeps only the last maxLines lines; with a 400-line log and the
                // default 150, lines 251 to 400 are returned.
                if (buf.Count > maxLines) { buf.Dequeue(); }
            }
            return string.Join("\n", buf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private async Task<Dictionary<string, object?>> BuildAsync(BugReportInput i, CancellationToken ct)
    {
        // The business created first decides the country; with no business row the regime is null
        // and the country falls to "IN".
        var regime = await _db.Businesses.OrderBy(b => b.CreatedAtUtc).Select(b => (LannoLin.Domain.Enums.TaxRegime?)b.TaxRegime).FirstOrDefaultAsync(ct);
        var license = await _db.LicenseStates.Select(s => s.LicenseKeyMasked).FirstOrDefaultAsync(ct);

        return new Dictionary<string, object?>
        {
            ["clientReportId"] = Guid.NewGuid().ToString("N"),
            ["appVersion"] = _opt.AppVersion,
            ["osVersion"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            ["country"] = regime == LannoLin.Domain.Enums.TaxRegime.UsSalesTax ? "US" : "IN",
            ["deviceFingerprint"] = _license.GetDeviceFingerprint(),
            ["machineName"] = Environment.MachineName,
            ["licenseKey"] = license, // the masked form we store locally, never the real key
            ["screen"] = i.Screen,
            ["description"] = i.Description?.Trim(),
            ["contactEmail"] = i.ContactEmail?.Trim(),
            ["errorMessage"] = i.Error?.GetBaseException().Message,
            ["errorDetails"] = i.Error?.ToString(),
            ["logExcerpt"] = i.IncludeLog ? ReadLogExcerpt() : null,
            ["isCrash"] = i.IsCrash,
            ["signature"] = Signature(i.Error),
        };
    }

    /// <summary>Send a report now; if offline, spool it for a later start.</summary>
    public async Task<BugReportResult> SendAsync(BugReportInput input, CancellationToken ct = default)
    {
        // A report needs either words or an exception; an empty description is fine for a crash
        // that carries its error.
        if (string.IsNullOrWhiteSpace(input.Description) && input.Error is null)
        {
            return new BugReportResult(false, false, "Please describe the problem.", null);
        }

        var payload = await BuildAsync(input, ct);
        // Serialized once here and again below for the spool file; both carry the same
        // clientReportId, so the server can spot a resend.
        var result = await PostAsync(JsonSerializer.Serialize(payload, Json), ct);

        if (result.Sent) { return new BugReportResult(true, false, result.Message, result.Number); }

        // Offline or the server turned us away with a transient error - keep it.
        Directory.CreateDirectory(_paths.PendingReportsFolder);
        // The file is named after clientReportId, so every report gets its own file and none
        // overwrites another.
        await File.WriteAllTextAsync(
            Path.Combine(_paths.PendingReportsFolder, $"{payload["clientReportId"]}.json"),
            JsonSerializer.Serialize(payload, Json), ct);

        return new BugReportResult(false, true,
            "No internet right now. Your report is saved and will be sent automatically when LannoLin is back online.", null);
    }

    /// <summary>
    /// One attempt. Returns whether it is done (sent, or refused by the server)
    /// or whether it should be retried later (offline / the server hiccuped).
    /// </summary>
    private async Task<(bool Sent, string? Number, string Message)> PostAsync(string json, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(Endpoint, content, ct);
            // A body that is not JSON throws JsonException, which is caught below and treated as
            // retryable even when the status was 2xx or 4xx.
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
            var message = body.TryGetProperty("message", out var m) ? m.GetString() ?? string.Empty : string.Empty;
            var number = body.TryGetProperty("number", out var n) ? n.GetString() : null;

            if (resp.IsSuccessStatusCode) { return (true, number, message); }

            // A 4xx means the server understood and refused - retrying would
            // only fail again.
            var status = (int)resp.StatusCode;
            // 429 is excluded because rate limiting clears with time, so it joins the 5xx cases
            // that are kept for retry.
            if (status >= 400 && status < 500 && status != 429)
            {
                // Sent is reported true so the caller neither spools nor keeps a refused report;
                // the number is dropped because nothing was accepted.
                return (true, null, message.Length > 0 ? message : "The report could not be accepted.");
            }

            return (false, null, message); // 5xx / 429 - keep it and retry
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException also covers the 30-second timeout and a cancelled token, so
            // both leave the report spooled.
            return (false, null, string.Empty);
        }
    }

    /// <summary>
    /// Send whatever was spooled offline. Returns how many were delivered.
    /// Stops at the first failure so the rest stay queued in order.
    /// </summary>
    public async Task<int> FlushPendingAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_paths.PendingReportsFolder)) { return 0; }

        int sent = 0;
        // Oldest first by creation time, so reports arrive in the order they were written.
        var files = Directory.GetFiles(_paths.PendingReportsFolder, "*.json").OrderBy(File.GetCreationTimeUtc).ToArray();

        foreach (var file in files)
        {
            var json = await File.ReadAllTextAsync(file, ct);
            var result = await PostAsync(json, ct);
            // A refused report counts as Sent and is deleted too, so a permanently rejected file
            // never blocks the queue.
            if (!result.Sent) { break; } // still offline - try again next start
            File.Delete(file);
            sent++;
        }

        return sent;
    }
}

/// <summary>The report as the user submits it.</summary>
public sealed record BugReportInput(
    string Description,
    string? ContactEmail,
    bool IncludeLog,
    string Screen,
    Exception? Error = null,
    bool IsCrash = false);

/// <summary>What came back from sending a report.</summary>
public sealed record BugReportResult(bool Sent, bool Queued, string Message, string? Number);
