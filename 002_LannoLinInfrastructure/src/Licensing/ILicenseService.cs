/*
 * Contract for licensing one PC. It covers evaluation, online activation, activation through
 * exchanged offline codes, refresh, deactivation, support details and a device fingerprint.
 */
namespace LannoLin.Infrastructure.Licensing;

/// <summary>
/// Active-PC license service: each PC occupies one activation slot.
/// </summary>
public interface ILicenseService
{
    Task<LicenseEvaluation> EvaluateLicenseAsync(CancellationToken ct = default);
    Task<LicenseEvaluation> ActivateOnlineAsync(string activationServerUrl, string licenseKey, CancellationToken ct = default);
    Task<LicenseEvaluation> RefreshIfDueAsync(bool force = false, CancellationToken ct = default);
    Task<string> DeactivateThisPcAsync(CancellationToken ct = default);
    string CreateOfflineRequestCode(string licenseKey);
    Task<LicenseEvaluation> ImportOfflineActivationAsync(string activationCode, string licenseKey, CancellationToken ct = default);
    Task<string> GetSupportInfoAsync(CancellationToken ct = default);
    string GetDeviceFingerprint();
}
