/*
 * Decides whether this PC may bill, using a single LicenseState row. An unactivated PC gets a free
 * trial. An activated PC holds a server-signed entitlement token, which is checked offline against
 * ECDSA public keys from the options. Online activation, refresh, offline code import and
 * deactivation change that row, and all but deactivation finish by calling EvaluateLicenseAsync,
 * so the token's dates decide the result. HMAC-tagged registry markers remember the trial start
 * and the latest clock reading. LicenseGate turns the evaluation into an exception that blocks
 * billing, and adds a country check.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Licensing;

public sealed class OfflineLicenseService : ILicenseService
{
    private const string RegistryPath = @"Software\ValvaFen\LannoLin\Lic";
    private readonly IEllaVanDbContext _db;
    private readonly HttpClient _http;
    private readonly LicensingOptions _opt;

    /// <summary>
    /// Both dependencies are optional. Without options, the LicensingOptions defaults apply.
    /// Without an HttpClient, a private one with a 20-second timeout is created; its timeouts
    /// surface as TaskCanceledException, which the network methods report as offline.
    /// </summary>
    public OfflineLicenseService(IEllaVanDbContext db, HttpClient? http = null, LicensingOptions? options = null)
    {
        _db = db;
        _opt = options ?? new LicensingOptions();
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Produces the 16-character uppercase hex id that entitlements, request codes and marker MACs
    /// are bound to. On Windows it hashes the registry MachineGuid. If that can't be read, or on
    /// other systems, it hashes the machine name, so renaming such a PC changes the id and
    /// invalidates its entitlement and markers.
    /// </summary>
    public string GetDeviceFingerprint()
    {
        var machineGuid = Environment.MachineName;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string g && !string.IsNullOrWhiteSpace(g)) machineGuid = g;
            }
            catch { /* fall back to machine name */ }
        }
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("RSBNX|" + machineGuid));
        // Only the first 16 hex characters are kept, which is 8 of the 32 hash bytes.
        return Convert.ToHexString(bytes)[..16];
    }

    public async Task<LicenseEvaluation> EvaluateLicenseAsync(CancellationToken ct = default)
    {
        var realNow = DateTime.UtcNow;
        // Reading the trial clock also records the current time as the seen marker, so each
        // evaluation can move that marker forward.
        var trialNow = TrustedNowUtc(realNow);
        var state = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        if (state is null)
        {
            // First run: start the trial. OS-level markers are written too, so uninstalling and
            // reinstalling does not reset the trial.
            var start = ReadMarker("ts") ?? realNow;
            // The trial start comes from an earlier ts marker if one survived a reinstall;
            // otherwise it is now. The fingerprint is stored but is not checked on the trial path.
            state = new LicenseState
            {
                PlanName = "Trial",
                Status = LicenseStatus.Trial,
                IssuedAtUtc = start,
                ExpiresAtUtc = start.AddDays(_opt.TrialDays),
                LastVerifiedUtc = realNow,
                OfflineGraceDays = 0,
                DeviceFingerprint = GetDeviceFingerprint()
            };
            _db.LicenseStates.Add(state);
            await _db.SaveChangesAsync(ct);
            // The marker is written only after the row is saved, and it can only move earlier.
            WriteTrialStartMarker(start);
        }

        // Activated (paid) PC: verify the server-signed entitlement offline.
        if (!string.IsNullOrWhiteSpace(state.SignedEntitlementPayload))
            return EvaluateEntitlement(state, realNow);

        // A PC that was activated is stuck on a non-Active state (off-line expiry, device moved, etc.):
        // billing stays blocked until it re-activates online.
        if (state.Status != LicenseStatus.Trial)
            return new LicenseEvaluation(LicenseStatus.Expired, state.PlanName, state.ExpiresAtUtc, 0, false,
                "Your licence is no longer active on this PC. You can still view and export your data. " +
                "Activate a licence key to continue billing.", false);

        // Unactivated PC: free trial.
        var trialStart = state.IssuedAtUtc;
        var markerStart = ReadMarker("ts");
        if (markerStart.HasValue && markerStart.Value < trialStart) trialStart = markerStart.Value; // earlier start remembered by the OS marker
        var trialEnd = trialStart.AddDays(_opt.TrialDays);
        // The end is compared with trialNow, not the real clock, so setting the clock back below
        // the seen marker adds no days. Example: a start 10 days ago with TrialDays of 14 gives a
        // trialEnd 4 days ahead and left = 4.
        if (trialEnd > trialNow)
        {
            var left = DaysLeft(trialEnd, trialNow);
            return new LicenseEvaluation(LicenseStatus.Trial, "Free trial", trialEnd, left, false,
                $"Free trial: {left} day{(left == 1 ? "" : "s")} left. Buy a licence at valvafen.com to keep billing after the trial.",
                true, null);
        }
        // An ended trial refuses billing but leaves the row unchanged, so this result is
        // recomputed on each call.
        return new LicenseEvaluation(LicenseStatus.Expired, "Free trial", trialEnd, 0, false,
            "Your free trial has ended. You can still view and export your data. Activate a licence key to continue billing.", false);
    }

    /// <summary>Evaluates an activated PC from its server-signed entitlement (verified locally, no network).</summary>
    private LicenseEvaluation EvaluateEntitlement(LicenseState state, DateTime now)
    {
        // Here now is the real system clock, because the seen marker only guards the trial. All
        // dates come from the signed payload, not from the row's ExpiresAtUtc. The checks run in
        // order: signature and product, then device, then expiry, then the verify-by date.
        var ent = VerifyToken(state.SignedEntitlementPayload!);
        if (ent is null || !string.Equals(ent.Product, _opt.Product, StringComparison.Ordinal))
            return new LicenseEvaluation(LicenseStatus.Expired, state.PlanName, now, 0, false,
                "Licence data could not be verified. Please activate your licence key again.", false);
        if (!string.Equals(ent.Device, GetDeviceFingerprint(), StringComparison.Ordinal))
            return new LicenseEvaluation(LicenseStatus.Expired, ent.Plan, ent.ExpiresAtUtc, 0, false,
                "This licence was activated on a different PC. Activate your licence key on this PC.", false);
        if (ent.ExpiresAtUtc <= now)
            return new LicenseEvaluation(LicenseStatus.Expired, ent.Plan, ent.ExpiresAtUtc, 0, false,
                "Your licence has expired. You can still view and export your data. Renew at valvafen.com, then activate again.", false);

        var daysLeft = DaysLeft(ent.ExpiresAtUtc, now);
        // Past the verify-by date the licence is still within its term, but billing is paused
        // until a refresh stores a newer token.
        if (ent.VerifyByUtc <= now)
            return new LicenseEvaluation(LicenseStatus.VerificationRequired, ent.Plan, ent.ExpiresAtUtc, daysLeft, false,
                "Please connect to the internet once so LannoLin can re-verify your licence. Billing is paused until then.", false);

        // warn is the number of whole days, rounded up, until the verify-by date. Example: with
        // RefreshWhenDaysLeft of 3, a verify-by date 2.5 days away gives warn 3 and raises the
        // refresh flag.
        var warn = DaysLeft(ent.VerifyByUtc, now);
        // Inside the refresh window the status becomes OfflineGrace and the refresh flag is raised,
        // though billing stays allowed.
        var needsRefresh = warn <= _opt.RefreshWhenDaysLeft;
        var message = !needsRefresh
            ? $"Active ({daysLeft} days left)."
            : $"Active ({daysLeft} days left). Connect to the internet within {warn} day{(warn == 1 ? "" : "s")} to re-verify.";
        // Only this branch passes a country, normalized to US or IN, which LicenseGate needs for
        // its country check.
        return new LicenseEvaluation(needsRefresh ? LicenseStatus.OfflineGrace : LicenseStatus.Active,
            ent.Plan, ent.ExpiresAtUtc, daysLeft, needsRefresh, message, true, LicenseCountry.Normalize(ent.Country));
    }

    /// <summary>
    /// Rounds partial days up and clamps past dates to zero: 2.3 days gives 3, and minus 1 day
    /// gives 0.
    /// </summary>
    private static int DaysLeft(DateTime until, DateTime now) => (int)Math.Max(0, Math.Ceiling((until - now).TotalDays));

    public async Task<LicenseEvaluation> ActivateOnlineAsync(string activationServerUrl, string licenseKey, CancellationToken ct = default)
    {
        // An empty server URL falls back to the configured ServerUrl.
        var url = string.IsNullOrWhiteSpace(activationServerUrl) ? _opt.ServerUrl : activationServerUrl;
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new DomainException("LIC_KEY_REQUIRED", "Please enter your licence key.");

        // The fingerprint is captured before the request and later compared with the returned
        // token, so a token issued for another device is rejected.
        var fingerprint = GetDeviceFingerprint();
        HttpResponseMessage resp;
        try
        {
            resp = await _http.PostAsJsonAsync(url.TrimEnd('/') + "/api/licenses/activate",
                new
                {
                    licenseKey = licenseKey.Trim(),
                    deviceFingerprint = fingerprint,
                    deviceName = Environment.MachineName,
                    appVersion = _opt.AppVersion
                }, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Cancellation through ct also raises TaskCanceledException, so it is reported as
            // offline too.
            throw new DomainException("LIC_OFFLINE", "Could not reach the licence server. Check your internet connection and try again.");
        }

        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                // The server's JSON message, if there is one, becomes the user-facing error.
                var serverMessage = await ReadErrorAsync(resp, ct);
                throw new DomainException("LIC_REJECTED", serverMessage);
            }
            var result = await resp.Content.ReadFromJsonAsync<OnlineActivationResponse>(ct)
                         ?? throw new DomainException("LIC_INVALID_RESPONSE", "Invalid response from the licence server.");
            if (!result.Success) throw new DomainException("LIC_REJECTED", result.Message ?? "Licence activation was rejected.");

            // A success flag alone is not enough. The token must verify against a configured
            // public key and name this device and product before anything is saved.
            var ent = VerifyToken(result.SignedEntitlementPayload)
                      ?? throw new DomainException("LIC_BAD_SIGNATURE", "The licence server response could not be verified.");
            if (ent.Device != fingerprint || ent.Product != _opt.Product)
                throw new DomainException("LIC_BAD_SIGNATURE", "The licence server response could not be verified.");

            var key = licenseKey.Trim().ToUpperInvariant();
            // Only the last five characters are kept: BZNX-ABCDE-FGHIJ-KLMNO-PQRST is stored as
            // ****-PQRST, and keys of five characters or fewer become ****.
            var masked = key.Length > 5 ? "****-" + key[^5..] : "****";
            await SaveEntitlementAsync(ent, result.SignedEntitlementPayload, result.OfflineGraceDays, masked, ct);
        }
        // Re-evaluating reads the saved token back, so the returned status reflects the token's
        // dates rather than the Active status written by SaveEntitlementAsync.
        return await EvaluateLicenseAsync(ct);
    }

    public async Task<LicenseEvaluation> RefreshIfDueAsync(bool force = false, CancellationToken ct = default)
    {
        var state = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        // With no stored token, or one that fails verification, there is nothing to refresh and
        // the ordinary evaluation decides.
        if (state is null || string.IsNullOrWhiteSpace(state.SignedEntitlementPayload))
            return await EvaluateLicenseAsync(ct);
        var ent = VerifyToken(state.SignedEntitlementPayload);
        var now = DateTime.UtcNow;
        if (ent is null) return await EvaluateLicenseAsync(ct);

        // A refresh is due when forced, when the verify-by date is within RefreshWhenDaysLeft
        // days, or when the last successful verification is at least one day old. Example:
        // verified 30 hours ago gives due even if verify-by is far off.
        var due = force || (ent.VerifyByUtc - now).TotalDays <= _opt.RefreshWhenDaysLeft ||
                  (now - state.LastVerifiedUtc).TotalDays >= 1;
        if (!due) return await EvaluateLicenseAsync(ct);

        try
        {
            using var resp = await _http.PostAsJsonAsync(_opt.ServerUrl.TrimEnd('/') + "/api/licenses/refresh",
                new { signedEntitlement = state.SignedEntitlementPayload, deviceFingerprint = GetDeviceFingerprint(), appVersion = _opt.AppVersion }, ct);
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<OnlineActivationResponse>(ct);
                var fresh = result?.Success == true ? VerifyToken(result.SignedEntitlementPayload) : null;
                // A fresh token is saved only if it verifies and names this device; any other
                // success response leaves the stored token in place. The masked key from
                // activation is carried over.
                if (result is not null && fresh is not null && fresh.Device == GetDeviceFingerprint())
                    await SaveEntitlementAsync(fresh, result.SignedEntitlementPayload, result.OfflineGraceDays, state.LicenseKeyMasked, ct);
            }
            else if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                var reason = await ReadErrorAsync(resp, ct);
                // Only 401 or 403 revokes locally. The token is dropped and the row is marked
                // Expired, so later evaluations take the non-trial expired branch. Other error
                // codes leave the entitlement untouched.
                state.SignedEntitlementPayload = null;
                state.Status = LicenseStatus.Expired;
                state.ExpiresAtUtc = now;
                state.UpdatedAtUtc = now;
                await _db.SaveChangesAsync(ct);
                return new LicenseEvaluation(LicenseStatus.Expired, state.PlanName, now, 0, false, reason, false);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Offline: keep using the existing entitlement; the grace countdown continues.
        }
        return await EvaluateLicenseAsync(ct);
    }

    public async Task<string> DeactivateThisPcAsync(CancellationToken ct = default)
    {
        var state = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        if (state is null || string.IsNullOrWhiteSpace(state.SignedEntitlementPayload))
            throw new DomainException("LIC_NOT_ACTIVE", "This PC has no active licence to deactivate.");
        try
        {
            using var resp = await _http.PostAsJsonAsync(_opt.ServerUrl.TrimEnd('/') + "/api/licenses/deactivate",
                new { signedEntitlement = state.SignedEntitlementPayload, deviceFingerprint = GetDeviceFingerprint() }, ct);
            // A 401 is treated as already deactivated, so local state is still cleared. Any other
            // error status throws and leaves the token in place.
            if (!resp.IsSuccessStatusCode && resp.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            {
                var reason = await ReadErrorAsync(resp, ct);
                throw new DomainException("LIC_DEACTIVATE_FAILED", reason);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // When the server can't be reached, nothing is cleared locally, so the PC stays
            // activated.
            throw new DomainException("LIC_OFFLINE",
                "Could not reach the licence server. Connect to the internet to deactivate, or deactivate this PC from your RS Apps Studio account (Software licences).");
        }
        // Clearing the token while the status is not Trial makes EvaluateLicenseAsync report
        // Expired from now on, instead of restarting a trial.
        state.SignedEntitlementPayload = null;
        state.Status = LicenseStatus.Expired;
        state.ExpiresAtUtc = DateTime.UtcNow;
        state.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return "This PC has been deactivated. You can now activate your licence key on another PC.";
    }

    // ---- Offline activation (PCs with no internet) -------------------------

    private static readonly Regex CanonicalKeyPattern = new(@"^BZNX-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}$");
    private const string RequestPrefix = "BZNXREQ1.";

    public string CreateOfflineRequestCode(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new DomainException("LIC_KEY_REQUIRED", "Enter your licence key first, then create the offline request code.");
        var normalized = licenseKey.Trim().ToUpperInvariant();
        // The key is upper-cased before matching, so lower-case input is accepted.
        if (!CanonicalKeyPattern.IsMatch(normalized))
            throw new DomainException("LIC_KEY_FORMAT", "That doesn't look like a licence key. It should look like BZNX-XXXXX-XXXXX-XXXXX-XXXXX (copy it from your account → Licences).");

        // Compact, self-contained request: only the (already public) key + this PC's identity — no secrets.
        var req = new Dictionary<string, string>
        {
            ["k"] = normalized,
            ["d"] = GetDeviceFingerprint(),
            ["m"] = Environment.MachineName,
            ["v"] = _opt.AppVersion
        };
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(req);
        // Encoded as base64url without padding: + becomes -, / becomes _, and trailing = are
        // dropped. FromBase64Url reverses the same mapping for tokens.
        return RequestPrefix + Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public async Task<LicenseEvaluation> ImportOfflineActivationAsync(string activationCode, string licenseKey, CancellationToken ct = default)
    {
        // All whitespace is stripped, so a code pasted with line breaks or spaces still verifies.
        // A null code becomes empty and fails verification.
        var signedToken = new string((activationCode ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        var ent = VerifyToken(signedToken);
        if (ent is null || ent.Product != _opt.Product)
            throw new DomainException("LIC_BAD_CODE", "This activation code is not valid. Copy the full code from valvafen.com and try again.");
        if (ent.Device != GetDeviceFingerprint())
            throw new DomainException("LIC_WRONG_PC", "This activation code was created for a different PC. Create a new request code on this PC.");
        if (ent.ExpiresAtUtc <= DateTime.UtcNow)
            throw new DomainException("LIC_EXPIRED", "This licence has expired. Renew it at valvafen.com.");

        var key = (licenseKey ?? string.Empty).Trim().ToUpperInvariant();
        // Offline codes carry no grace count, so it is derived from the token: a verify-by date
        // 6.2 days after issue gives 7, and a zero or negative span gives 1.
        var grace = (int)Math.Max(1, Math.Ceiling((ent.VerifyByUtc - ent.IssuedAtUtc).TotalDays));
        // The licence key is used only for the masked display; a missing key is stored as ****.
        await SaveEntitlementAsync(ent, signedToken, grace, key.Length > 5 ? "****-" + key[^5..] : "****", ct);
        return await EvaluateLicenseAsync(ct);
    }

    // ---- Support ------------------------------------------------------------

    public async Task<string> GetSupportInfoAsync(CancellationToken ct = default)
    {
        // Evaluating first creates the trial row on a first run, so the state read just after it
        // exists.
        var eval = await EvaluateLicenseAsync(ct);
        var state = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        var sb = new StringBuilder();
        sb.AppendLine("LannoLin support info");
        sb.AppendLine($"App version: {_opt.AppVersion}");
        sb.AppendLine($"PC id: {GetDeviceFingerprint()}");
        sb.AppendLine($"PC name: {Environment.MachineName}");
        sb.AppendLine($"Windows: {Environment.OSVersion.VersionString}");
        sb.AppendLine($"Licence: {eval.PlanName} — {eval.EffectiveStatus}");
        sb.AppendLine($"Key: {(string.IsNullOrEmpty(state?.LicenseKeyMasked) ? "(not activated)" : state!.LicenseKeyMasked)}");
        sb.AppendLine($"Valid until (UTC): {eval.ExpiresAtUtc:yyyy-MM-dd}");
        if (state is not null) sb.AppendLine($"Last online check (UTC): {state.LastVerifiedUtc:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Message: {eval.Message}");
        return sb.ToString();
    }

    /// <summary>
    /// LicenseStates is treated as a single row: the first row is updated, or one is created when
    /// none exists. Status is always set to Active here, and the effective status is derived later
    /// from the token's dates.
    /// </summary>
    private async Task SaveEntitlementAsync(EntitlementPayload p, string token, int graceDays, string maskedKey, CancellationToken ct)
    {
        var state = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        if (state is null) { state = new LicenseState(); _db.LicenseStates.Add(state); }
        state.LicenseKeyMasked = maskedKey;
        state.PlanName = p.Plan;
        state.Status = LicenseStatus.Active;
        state.ExpiresAtUtc = p.ExpiresAtUtc;
        state.LastVerifiedUtc = DateTime.UtcNow;
        state.OfflineGraceDays = graceDays;
        state.DeviceFingerprint = p.Device;
        state.SignedEntitlementPayload = token;
        state.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var err = await resp.Content.ReadFromJsonAsync<LicenseErrorResponse>(ct);
            if (err is not null && !string.IsNullOrWhiteSpace(err.Message)) return err.Message!;
        }
        catch { }
        // Used when the body is not JSON or has no message, giving for example "Licence server
        // returned HTTP 403."
        return $"Licence server returned HTTP {(int)resp.StatusCode}.";
    }

    /// <summary>Verifies the signed entitlement (ECDSA P-256) and returns its contents, or null.</summary>
    public EntitlementPayload? VerifyToken(string token)
    {
        try
        {
            // The expected shape is a base64url JSON payload, a dot, then a base64url signature;
            // any other number of parts returns null.
            var parts = token.Split('.');
            if (parts.Length != 2) return null;
            var payloadBytes = FromBase64Url(parts[0]);
            var signature = FromBase64Url(parts[1]);
            var payload = System.Text.Json.JsonSerializer.Deserialize<EntitlementPayload>(payloadBytes);
            // The payload is parsed before the signature check only to read Kid, which selects the
            // SPKI public key in PublicKeys. An unknown Kid gives null, and the payload is
            // returned only if the signature verifies.
            if (payload is null || !_opt.PublicKeys.TryGetValue(payload.Kid, out var spkiB64)) return null;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiB64), out _);
            // IEEE P1363 is the fixed r-then-s layout, 64 bytes for P-256, not DER.
            var valid = ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return valid ? payload : null;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or CryptographicException or ArgumentException)
        {
            // Malformed base64, JSON, keys or signatures all become null, so callers treat them
            // like a bad signature.
            return null;
        }
    }

    private static byte[] FromBase64Url(string s)
    {
        var padded = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: a 22-character string needs two = because (4 - 22 % 4) % 4 = 2, while
        // a length that is a multiple of 4 needs none.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }

    // ---- OS markers (trial-rollback hardening) -----------------------------

    /// <summary>When the system clock has been rolled back below a remembered time, trust that time instead.</summary>
    private DateTime TrustedNowUtc(DateTime now)
    {
        if (!_opt.UseSystemMarkers) return now;
        var seen = ReadMarker("seen");
        // If the clock reads earlier than the latest seen time, that time is used and the marker
        // is left as it is; otherwise now becomes the new seen time.
        if (seen.HasValue && seen.Value > now) return seen.Value;
        WriteMarker("seen", now);
        return now;
    }

    private void WriteTrialStartMarker(DateTime startUtc)
    {
        var existing = ReadMarker("ts");
        // Keeps the earliest start, so a later start never overwrites an existing marker.
        if (!existing.HasValue || startUtc < existing.Value) WriteMarker("ts", startUtc);
    }

    private DateTime? ReadMarker(string name)
    {
        // Markers exist only on Windows with UseSystemMarkers on. Otherwise every read is null, so
        // the trial start falls back to the database row.
        if (!_opt.UseSystemMarkers || !OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key?.GetValue(name) is not string raw) return null;
            var parts = raw.Split('.');
            if (parts.Length != 2 || !long.TryParse(parts[0], out var ticks)) return null;
            // A value has the form ticks.mac. A wrong shape, unparsable ticks or a MAC that
            // doesn't match the recomputed one is treated as no marker.
            return string.Equals(parts[1], MarkerMac(name, ticks), StringComparison.Ordinal)
                ? new DateTime(ticks, DateTimeKind.Utc)
                : null; // tampered
        }
        catch { return null; }
    }

    private void WriteMarker(string name, DateTime valueUtc)
    {
        if (!_opt.UseSystemMarkers || !OperatingSystem.IsWindows()) return;
        try
        {
            // HKCU is per Windows user, so each user on the same PC has separate markers.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            var ticks = valueUtc.Ticks;
            key.SetValue(name, $"{ticks}.{MarkerMac(name, ticks)}");
        }
        catch { /* best effort */ }
    }

    private string MarkerMac(string name, long ticks)
    {
        // The MAC key is derived from the device fingerprint, so markers from another PC, or left
        // over after the fingerprint changes, fail to match and are ignored. The name is included
        // so a ts value can't be copied into seen.
        var macKey = SHA256.HashData(Encoding.UTF8.GetBytes("RSBNX-MARKER|" + GetDeviceFingerprint()));
        var mac = HMACSHA256.HashData(macKey, Encoding.UTF8.GetBytes($"{name}|{ticks}"));
        // Truncated to 20 hex characters, which is 10 of the 32 MAC bytes.
        return Convert.ToHexString(mac)[..20];
    }
}

/// <summary>Blocks billing writes when the business country doesn't match the licence's edition.</summary>
public sealed class LicenseGate : ILicenseGate
{
    private readonly ILicenseService _license;
    private readonly IEllaVanDbContext? _db;

    public LicenseGate(ILicenseService license, IEllaVanDbContext? db = null)
    {
        _license = license;
        _db = db;
    }

    public async Task EnsureCanCreateTransactionsAsync(CancellationToken ct = default)
    {
        var eval = await _license.EvaluateLicenseAsync(ct);
        // Any evaluation that disallows transactions throws, using the evaluation's own message.
        if (!eval.CanCreateTransactions) throw new DomainException("LIC_REQUIRED", eval.Message);

        // Country lock (server-signed entitlements only): the licence's country must match the business's
        // tax regime, so an India licence can't be used for USA billing and vice versa.
        if (eval.Country is not null && _db is not null)
        {
            // The earliest-created business decides the regime. With no business the regime is
            // null and the check is skipped. Example: an IN licence with a UsSalesTax business
            // throws LIC_COUNTRY_MISMATCH.
            var regime = await _db.Businesses.OrderBy(b => b.CreatedAtUtc).Select(b => (TaxRegime?)b.TaxRegime).FirstOrDefaultAsync(ct);
            if (regime.HasValue && !LicenseCountry.Matches(eval.Country, regime.Value))
                throw new DomainException("LIC_COUNTRY_MISMATCH", LicenseCountry.MismatchMessage(eval.Country, regime.Value));
        }
    }
}
