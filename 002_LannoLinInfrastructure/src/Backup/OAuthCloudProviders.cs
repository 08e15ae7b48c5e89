/*
 * Provides OAuth 2.0 authorization-code-with-PKCE helpers and two ICloudStorageProvider
 * implementations that move backup files to and from Google Drive and OneDrive using a bearer
 * token. A caller generates a PKCE pair, sends the user to the URL built with its challenge, then
 * exchanges the returned code plus the verifier for an access token. That token goes into a
 * provider's constructor, and IsConfigured is simply whether it is non-blank. Each provider's
 * upload returns a string that its own DownloadBackupAsync accepts back.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LannoLin.Domain.Common;

namespace LannoLin.Infrastructure.Backup;

/// <summary>
/// The verifier stays with the client for the token exchange; only the challenge goes into the
/// authorization URL.
/// </summary>
public sealed record OAuthPkcePair(string CodeVerifier, string CodeChallenge);

public static class OAuthPkceHelper
{
    /// <summary>
    /// 32 random bytes encode to a 43-character base64url verifier; the challenge is
    /// base64url(SHA-256(verifier)), also 43 characters, matching the S256 method.
    /// </summary>
    public static OAuthPkcePair GeneratePkcePair()
    {
        var verifierBytes = RandomNumberGenerator.GetBytes(32);
        var codeVerifier = Base64UrlEncode(verifierBytes);
        
        var challengeBytes = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
        var codeChallenge = Base64UrlEncode(challengeBytes);
        
        return new OAuthPkcePair(codeVerifier, codeChallenge);
    }

    /// <summary>
    /// "?" is appended directly, so the endpoint must not already carry a query string; every value
    /// except the fixed ones is percent-escaped.
    /// </summary>
    public static string BuildAuthorizationUrl(string authorizationEndpoint, string clientId, string redirectUri, string scope, string codeChallenge, string state)
    {
        return $"{authorizationEndpoint}?response_type=code" +
               $"&client_id={Uri.EscapeDataString(clientId)}" +
               $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
               $"&scope={Uri.EscapeDataString(scope)}" +
               $"&code_challenge={Uri.EscapeDataString(codeChallenge)}" +
               $"&code_challenge_method=S256" +
               $"&state={Uri.EscapeDataString(state)}";
    }

    /// <summary>
    /// Sends a form-encoded public-client request with no client secret; the verifier must be the
    /// one whose challenge was in the authorization URL.
    /// </summary>
    public static async Task<string> ExchangeCodeForAccessTokenAsync(
        HttpClient http, string tokenEndpoint, string clientId, string code, string redirectUri, string codeVerifier, CancellationToken ct = default)
    {
        var req = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = clientId,
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["code_verifier"] = codeVerifier
        };

        using var content = new FormUrlEncodedContent(req);
        using var response = await http.PostAsync(tokenEndpoint, content, ct);
        var bodyJson = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
            throw new DomainException("OAUTH_TOKEN_FAILED", $"OAuth token exchange failed: {bodyJson}");

        using var doc = JsonDocument.Parse(bodyJson);
        // GetProperty throws KeyNotFoundException when the field is absent; only a JSON null value
        // reaches the OAUTH_MISSING_TOKEN branch.
        return doc.RootElement.GetProperty("access_token").GetString()
            ?? throw new DomainException("OAUTH_MISSING_TOKEN", "OAuth response missing access_token.");
    }

    /// <summary>
    /// Base64url without padding: for example "a+b/c=" becomes "a-b_c".
    /// </summary>
    private static string Base64UrlEncode(byte[] data)
    {
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}

/// <summary>
/// Uploads and downloads by Drive file id using the token supplied at construction.
/// </summary>
public sealed class GoogleDriveBackupProvider : ICloudStorageProvider
{
    private readonly string? _accessToken;
    private readonly HttpClient _http;

    public GoogleDriveBackupProvider(string? accessToken = null, HttpClient? http = null)
    {
        _accessToken = accessToken;
        // Without an injected client it creates its own HttpClient for the provider's lifetime.
        _http = http ?? new HttpClient();
    }

    public LannoLin.Domain.Enums.BackupProviderType ProviderType => LannoLin.Domain.Enums.BackupProviderType.GoogleDrive;
    public string DisplayName => "Google Drive (OAuth 2.0 PKCE)";
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_accessToken);

    /// <summary>
    /// Builds a multipart/related body whose first part is the JSON metadata and whose second part
    /// is the file bytes; Drive's multipart upload expects this order.
    /// </summary>
    public async Task<string> UploadEncryptedBackupAsync(string localEncryptedFilePath, string remoteFileName, CancellationToken ct = default)
    {
        if (!IsConfigured)
            throw new DomainException("CLOUD_NOT_CONFIGURED", "Google Drive OAuth token is not configured.");

        var fileBytes = await File.ReadAllBytesAsync(localEncryptedFilePath, ct);
        
        using var multipart = new MultipartContent("related");
        var metaJson = JsonSerializer.Serialize(new { name = remoteFileName });
        multipart.Add(new StringContent(metaJson, Encoding.UTF8, "application/json"));
        
        var fileContent = new ByteArrayContent(fileBytes);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        multipart.Add(fileContent);

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        req.Content = multipart;

        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new DomainException("GDRIVE_UPLOAD_FAILED", $"Google Drive upload failed ({(int)resp.StatusCode}).");

        var json = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        // Returns the Drive file id, falling back to remoteFileName when "id" is missing or null;
        // a non-JSON body makes Parse throw.
        return doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() ?? remoteFileName : remoteFileName;
    }

    /// <summary>
    /// remoteFileId is the id returned by upload; "alt=media" requests the file content rather than
    /// its metadata.
    /// </summary>
    public async Task DownloadBackupAsync(string remoteFileId, string destinationLocalPath, CancellationToken ct = default)
    {
        if (!IsConfigured)
            throw new DomainException("CLOUD_NOT_CONFIGURED", "Google Drive OAuth token is not configured.");

        using var req = new HttpRequestMessage(HttpMethod.Get, $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(remoteFileId)}?alt=media");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

        using var resp = await _http.SendAsync(req, ct);
        // Failures surface as HttpRequestException here, not as DomainException as in upload.
        resp.EnsureSuccessStatusCode();

        var data = await resp.Content.ReadAsByteArrayAsync(ct);
        // The whole body is buffered in memory, then written over any existing file at the
        // destination.
        await File.WriteAllBytesAsync(destinationLocalPath, data, ct);
    }
}

/// <summary>
/// Addresses files by path under a fixed LannoLin folder through Microsoft Graph, not by item id.
/// </summary>
public sealed class OneDriveBackupProvider : ICloudStorageProvider
{
    private readonly string? _accessToken;
    private readonly HttpClient _http;

    public OneDriveBackupProvider(string? accessToken = null, HttpClient? http = null)
    {
        _accessToken = accessToken;
        _http = http ?? new HttpClient();
    }

    public LannoLin.Domain.Enums.BackupProviderType ProviderType => LannoLin.Domain.Enums.BackupProviderType.OneDrive;
    public string DisplayName => "Microsoft OneDrive (OAuth 2.0 PKCE)";
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_accessToken);

    public async Task<string> UploadEncryptedBackupAsync(string localEncryptedFilePath, string remoteFileName, CancellationToken ct = default)
    {
        if (!IsConfigured)
            throw new DomainException("CLOUD_NOT_CONFIGURED", "OneDrive OAuth token is not configured.");

        // Microsoft Graph simple upload API: PUT /me/drive/root:/{path}:/content
        var fileBytes = await File.ReadAllBytesAsync(localEncryptedFilePath, ct);
        // Files always go into a fixed LannoLin folder at the drive root; the same file name
        // overwrites by default under simple upload.
        var uploadUrl = $"https://graph.microsoft.com/v1.0/me/drive/root:/LannoLin/{Uri.EscapeDataString(remoteFileName)}:/content";

        // Simple upload sends the entire file in one PUT request.
        using var req = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        req.Content = new ByteArrayContent(fileBytes);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new DomainException("ONEDRIVE_UPLOAD_FAILED", $"OneDrive upload failed ({(int)resp.StatusCode}).");

        // Returns a drive-relative path with the unescaped name, which is the form
        // DownloadBackupAsync places after "root:".
        return $"/LannoLin/{remoteFileName}";
    }

    public async Task DownloadBackupAsync(string remotePath, string destinationLocalPath, CancellationToken ct = default)
    {
        if (!IsConfigured)
            throw new DomainException("CLOUD_NOT_CONFIGURED", "OneDrive OAuth token is not configured.");

        // remotePath must start with "/" as produced by upload, giving "root:/LannoLin/name:".
        var downloadUrl = $"https://graph.microsoft.com/v1.0/me/drive/root:{remotePath}:/content";
        using var req = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

        using var resp = await _http.SendAsync(req, ct);
        // Like the Google provider, a failed download throws HttpRequestException rather than
        // DomainException.
        resp.EnsureSuccessStatusCode();

        var data = await resp.Content.ReadAsByteArrayAsync(ct);
        await File.WriteAllBytesAsync(destinationLocalPath, data, ct);
    }
}
