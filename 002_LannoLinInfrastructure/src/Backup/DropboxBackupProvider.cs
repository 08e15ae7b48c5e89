/*
 * Uploads and downloads backup files through Dropbox's HTTP content API, using a bearer token
 * given at construction. Both transfers check IsConfigured first and throw a DomainException when
 * the token is blank. Upload writes into a fixed folder and returns a remote path that can be
 * passed back to DownloadBackupAsync.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;
using System.Net.Http.Headers;
using System.Text.Json;

namespace LannoLin.Infrastructure.Backup;

/// <summary>
/// Dropbox backend for ICloudStorageProvider. Every remote file lives under the fixed "/LannoLin/"
/// folder, and every call needs a bearer token.
/// </summary>
public sealed class DropboxBackupProvider : ICloudStorageProvider
{
    private readonly string? _accessToken;
    private readonly HttpClient _http;

    public DropboxBackupProvider(string? accessToken = null, HttpClient? http = null)
    {
        _accessToken = accessToken;
        // When no HttpClient is passed, the provider creates its own and keeps it for its
        // lifetime.
        _http = http ?? new HttpClient();
    }

    public BackupProviderType ProviderType => BackupProviderType.Dropbox;
    public string DisplayName => "Dropbox (OAuth 2.0 PKCE)";
    /// <summary>
    /// A null, empty or whitespace token counts as unconfigured, so both transfers throw before any
    /// request is sent.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_accessToken);

    public async Task<string> UploadEncryptedBackupAsync(string localEncryptedFilePath, string remoteFileName, CancellationToken ct = default)
    {
        if (!IsConfigured)
            throw new DomainException("CLOUD_NOT_CONFIGURED", "Dropbox OAuth token is not configured.");

        var dropboxPath = $"/LannoLin/{remoteFileName}";
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://content.dropboxapi.com/2/files/upload");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        // Dropbox reads the target path and write mode from this JSON header; "overwrite" replaces
        // an existing file with the same name.
        req.Headers.Add("Dropbox-API-Arg", JsonSerializer.Serialize(new { path = dropboxPath, mode = "overwrite" }));
        // The whole file is read into memory before sending.
        req.Content = new ByteArrayContent(await File.ReadAllBytesAsync(localEncryptedFilePath, ct));
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await _http.SendAsync(req, ct);
        if (!response.IsSuccessStatusCode)
            throw new DomainException("DROPBOX_UPLOAD_FAILED", $"Dropbox upload failed ({(int)response.StatusCode}).");
        // For remoteFileName "backup.enc" this returns "/LannoLin/backup.enc", the form
        // DownloadBackupAsync accepts.
        return dropboxPath;
    }

    public async Task DownloadBackupAsync(string remotePath, string destinationLocalPath, CancellationToken ct = default)
    {
        if (!IsConfigured)
            throw new DomainException("CLOUD_NOT_CONFIGURED", "Dropbox OAuth token is not configured.");

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://content.dropboxapi.com/2/files/download");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        req.Headers.Add("Dropbox-API-Arg", JsonSerializer.Serialize(new { path = remotePath }));
        using var resp = await _http.SendAsync(req, ct);
        // Unlike upload, a failed status surfaces here as an HttpRequestException rather than a
        // DomainException.
        resp.EnsureSuccessStatusCode();
        await File.WriteAllBytesAsync(destinationLocalPath, await resp.Content.ReadAsByteArrayAsync(ct), ct);
    }
}
