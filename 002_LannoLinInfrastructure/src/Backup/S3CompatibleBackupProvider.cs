/*
 * Uploads and downloads backup objects in an S3-compatible bucket over plain HTTP, signing each
 * request with AWS Signature Version 4. Both transfers build the same three signed headers and
 * hash a canonical request. They derive a day-scoped key from the secret through chained
 * HMAC-SHA256, and place the signature in the Authorization header. Objects are addressed
 * path-style as bucket plus file name, and the path returned by upload is the one download
 * expects. Settings come from an S3Configuration record given at construction.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace LannoLin.Infrastructure.Backup;

/// <summary>
/// Connection settings for one bucket; the bucket name is added to the URL path, so EndpointUrl is
/// the service base address.
/// </summary>
public sealed record S3Configuration(
    string EndpointUrl,
    string Region,
    string BucketName,
    string AccessKeyId,
    string SecretAccessKey);

public sealed class S3CompatibleBackupProvider : ICloudStorageProvider
{
    private readonly S3Configuration? _config;
    private readonly HttpClient _http;

    public S3CompatibleBackupProvider(S3Configuration? config = null, HttpClient? httpClient = null)
    {
        _config = config;
        _http = httpClient ?? new HttpClient();
    }

    public BackupProviderType ProviderType => BackupProviderType.S3Compatible;
    public string DisplayName => "S3-Compatible / Cloudflare R2";
    /// <summary>
    /// Endpoint, bucket and both keys must be non-blank; Region is used only in the signing scope.
    /// </summary>
    public bool IsConfigured =>
        _config is not null
        && !string.IsNullOrWhiteSpace(_config.EndpointUrl)
        && !string.IsNullOrWhiteSpace(_config.BucketName)
        && !string.IsNullOrWhiteSpace(_config.AccessKeyId)
        && !string.IsNullOrWhiteSpace(_config.SecretAccessKey);

    public async Task<string> UploadEncryptedBackupAsync(string localEncryptedFilePath, string remoteFileName, CancellationToken ct = default)
    {
        // The repeated null check lets the compiler's flow analysis treat _config as non-null
        // below.
        if (!IsConfigured || _config is null)
            throw new DomainException("CLOUD_NOT_CONFIGURED", "S3/R2 cloud backup credentials are not configured.");
        if (!File.Exists(localEncryptedFilePath))
            throw new DomainException("BKP_NOT_FOUND", "Local encrypted backup file not found.");

        var bytes = await File.ReadAllBytesAsync(localEncryptedFilePath, ct);
        // SigV4 needs the lowercase hex SHA-256 of the payload, both in the x-amz-content-sha256
        // header and as the last line of the canonical request.
        var shaHex = ToHex(SHA256.HashData(bytes));
        var baseUri = new Uri(_config.EndpointUrl.TrimEnd('/'));
        var objectPath = $"/{_config.BucketName}/{remoteFileName.TrimStart('/')}";
        var requestUri = new Uri(baseUri, objectPath);
        // A single timestamp feeds both the x-amz-date header and the scope, so the two always
        // agree.
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMddTHHmmssZ");
        var dateStamp = now.ToString("yyyyMMdd");

        using var request = new HttpRequestMessage(HttpMethod.Put, requestUri);
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Host is set explicitly so the header that is sent matches the host line that is signed.
        request.Headers.Host = requestUri.Authority;
        request.Headers.Add("x-amz-date", amzDate);
        request.Headers.Add("x-amz-content-sha256", shaHex);

        // Canonical headers must be lowercase, sorted by name and newline-terminated;
        // signedHeaders lists the same names in the same order.
        var canonicalHeaders = $"host:{requestUri.Authority}\nx-amz-content-sha256:{shaHex}\nx-amz-date:{amzDate}\n";
        var signedHeaders = "host;x-amz-content-sha256;x-amz-date";
        // The lines are method, URI path, empty query string, headers, the signed header list and
        // the payload hash. The headers' trailing newline plus this separator yields the blank
        // line that SigV4 expects.
        var canonicalRequest = $"PUT\n{objectPath}\n\n{canonicalHeaders}\n{signedHeaders}\n{shaHex}";
        // The scope ties the signature to one UTC day, region and service, and it is repeated in
        // the Credential field.
        var scope = $"{dateStamp}/{_config.Region}/s3/aws4_request";
        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";
        var signature = ToHex(HmacSha256(GetSignatureKey(_config.SecretAccessKey, dateStamp, _config.Region, "s3"), stringToSign));
        // The header names the scope and the signed headers, so the server can rebuild the same
        // string to sign and compare signatures.
        request.Headers.TryAddWithoutValidation(
            "Authorization",
            $"AWS4-HMAC-SHA256 Credential={_config.AccessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The response body is put into the exception message so the service's own error text
            // reaches the caller.
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new DomainException("CLOUD_UPLOAD_FAILED", $"S3/R2 upload failed ({(int)response.StatusCode}): {body}");
        }

        // Returns the bucket-qualified path, such as "/b/a.enc", which DownloadBackupAsync takes
        // as remotePath.
        return objectPath;
    }

    public async Task DownloadBackupAsync(string remotePath, string destinationLocalPath, CancellationToken ct = default)
    {
        if (!IsConfigured || _config is null)
            throw new DomainException("CLOUD_NOT_CONFIGURED", "S3/R2 cloud backup credentials are not configured.");

        var baseUri = new Uri(_config.EndpointUrl.TrimEnd('/'));
        // remotePath is used both to build the URL and, unchanged, as the canonical URI, so it
        // must be the bucket-qualified path.
        var requestUri = new Uri(baseUri, remotePath);
        // A GET has no body, so the payload hash is the hash of zero bytes.
        var shaHex = ToHex(SHA256.HashData(ReadOnlySpan<byte>.Empty));
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMddTHHmmssZ");
        var dateStamp = now.ToString("yyyyMMdd");

        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Host = requestUri.Authority;
        request.Headers.Add("x-amz-date", amzDate);
        request.Headers.Add("x-amz-content-sha256", shaHex);

        var canonicalHeaders = $"host:{requestUri.Authority}\nx-amz-content-sha256:{shaHex}\nx-amz-date:{amzDate}\n";
        var signedHeaders = "host;x-amz-content-sha256;x-amz-date";
        var canonicalRequest = $"GET\n{remotePath}\n\n{canonicalHeaders}\n{signedHeaders}\n{shaHex}";
        var scope = $"{dateStamp}/{_config.Region}/s3/aws4_request";
        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";
        var signature = ToHex(HmacSha256(GetSignatureKey(_config.SecretAccessKey, dateStamp, _config.Region, "s3"), stringToSign));
        request.Headers.TryAddWithoutValidation(
            "Authorization",
            $"AWS4-HMAC-SHA256 Credential={_config.AccessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");

        using var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        await File.WriteAllBytesAsync(destinationLocalPath, await response.Content.ReadAsByteArrayAsync(ct), ct);
    }

    /// <summary>
    /// The key chain: "AWS4" plus the secret keys an HMAC of the date, and each result then keys
    /// the region, the service and finally the fixed "aws4_request" string.
    /// </summary>
    private static byte[] GetSignatureKey(string secretKey, string dateStamp, string region, string service)
    {
        var kDate = HmacSha256(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStamp);
        var kRegion = HmacSha256(kDate, region);
        var kService = HmacSha256(kRegion, service);
        return HmacSha256(kService, "aws4_request");
    }

    private static byte[] HmacSha256(byte[] key, string data)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    /// <summary>
    /// SigV4 expects lowercase hex, but Convert.ToHexString produces uppercase.
    /// </summary>
    private static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
