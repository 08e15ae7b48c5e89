/*
 * Holds the licensing settings with their defaults, plus the records exchanged with a licensing
 * server. Those records are an evaluation result, activation and error responses, and a signed
 * entitlement payload whose JSON uses short property names. The settings cover the server address,
 * product code, trial length, a refresh threshold in days, a key table and the running
 * application's version.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Licensing;

public sealed class LicensingOptions
{
    public string ServerUrl { get; init; } = "https://licensing.example";
    public string Product { get; init; } = "ellavan";
    public int TrialDays { get; init; } = 30;
    public int RefreshWhenDaysLeft { get; init; } = 7;
    /// <summary>
    /// Maps a key identifier to base64-encoded key text, so several keys can be configured side by
    /// side.
    /// </summary>
    public IReadOnlyDictionary<string, string> PublicKeys { get; init; } = new Dictionary<string, string>
    {
        ["ellavan-2026-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhI/fpgsmgltvSdsAj9PSlE+X3zqOsa3qU481dGp1tp1eSHCsFuix3TmTqEooerY/3k45WJV8HSO9aemVrrdQ9Q=="
    };
    public bool UseSystemMarkers { get; init; }
    public string AppVersion { get; init; } =
        (Assembly.GetEntryAssembly() ?? typeof(LicensingOptions).Assembly)
            .GetName().Version?.ToString(3) ?? "1.0.0";
}

public sealed record LicenseEvaluation(
    LicenseStatus EffectiveStatus,
    string PlanName,
    DateTime ExpiresAtUtc,
    int DaysRemaining,
    bool IsOfflineGraceActive,
    string Message,
    bool CanCreateTransactions,
    string? Country = null);

public sealed record OnlineActivationResponse(
    bool Success,
    string PlanName,
    DateTime ExpiresAtUtc,
    int OfflineGraceDays,
    string SignedEntitlementPayload,
    string Message);

public sealed record LicenseErrorResponse(bool Success, string Code, string Message);

/// <summary>
/// The JsonPropertyName attributes bind the short JSON keys to these properties, so changing a key
/// string changes the wire format.
/// </summary>
public sealed class EntitlementPayload
{
    [JsonPropertyName("v")] public int Version { get; set; }
    [JsonPropertyName("kid")] public string Kid { get; set; } = string.Empty;
    [JsonPropertyName("lid")] public string LicenseId { get; set; } = string.Empty;
    [JsonPropertyName("product")] public string Product { get; set; } = string.Empty;
    [JsonPropertyName("plan")] public string Plan { get; set; } = string.Empty;
    [JsonPropertyName("dev")] public string Device { get; set; } = string.Empty;
    [JsonPropertyName("max")] public int MaxDevices { get; set; }
    [JsonPropertyName("iat")] public DateTime IssuedAtUtc { get; set; }
    [JsonPropertyName("exp")] public DateTime ExpiresAtUtc { get; set; }
    [JsonPropertyName("vby")] public DateTime VerifyByUtc { get; set; }
    /// <summary>
    /// Country is nullable, so a payload without "cty" leaves it null.
    /// </summary>
    [JsonPropertyName("cty")] public string? Country { get; set; }
}
