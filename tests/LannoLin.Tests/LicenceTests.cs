/*
 * Checks licensing from start to finish. A new database starts a 30-day trial that allows
 * transactions until its issue date is moved back. A refused activation or refresh leaves the
 * evaluation as it was. Offline activation checks the key's form and rejects any code that is not
 * a signed activation. The ServerUrl setting reaches LicensingOptions through infrastructure
 * registration. Each test starts its own TestApp and disposes it when the test ends.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;
using LannoLin.Infrastructure;
using LannoLin.Infrastructure.Licensing;
using LannoLin.Infrastructure.Updates;
using Xunit;

namespace LannoLin.Tests;

public sealed class LicenceTests
{
    // Only the shape of a key; no such licence exists.
    private const string WellFormedKey = "BZNX-AAAAA-BBBBB-CCCCC-DDDDD";

    [Fact]
    public async Task AFreshDatabaseStartsAThirtyDayTrialThatBillsUntilItEnds()
    {
        await using var app = await TestApp.StartAsync();
        var eval = await app.Get<ILicenseService>().EvaluateLicenseAsync();
        // The three values are compared as one tuple, so a failure shows status, days left and the
        // transaction permission together.
        Assert.Equal((LicenseStatus.Trial, 30, true), (eval.EffectiveStatus, eval.DaysRemaining, eval.CanCreateTransactions));
        // On a running trial the gate returns without throwing, which matches
        // CanCreateTransactions being true just above.
        await app.Get<ILicenseGate>().EnsureCanCreateTransactionsAsync();

        var db = app.Get<IEllaVanDbContext>();
        var row = await db.LicenseStates.SingleAsync();
        Assert.Equal(row.IssuedAtUtc.AddDays(30), row.ExpiresAtUtc);
        // Only IssuedAtUtc is moved back, by 31 days. ExpiresAtUtc still lies about 30 days ahead,
        // yet the next evaluation reports Expired and the gate throws LIC_REQUIRED.
        row.IssuedAtUtc = row.IssuedAtUtc.AddDays(-31);
        await db.SaveChangesAsync();
        Assert.Equal(LicenseStatus.Expired, (await app.Get<ILicenseService>().EvaluateLicenseAsync()).EffectiveStatus);
        var ex = await Assert.ThrowsAsync<DomainException>(() => app.Get<ILicenseGate>().EnsureCanCreateTransactionsAsync());
        Assert.Equal("LIC_REQUIRED", ex.Code);
    }

    [Fact]
    public async Task TheLicenceServerRefusesActivationAndTheTrialStaysAsItWas()
    {
        await using var app = await TestApp.WithBusinessAsync();
        await using var si = await StandIn.StartAsync();
        // The service is built by hand with StandIn's HttpClient and Url, so every network call
        // goes to that local server and not to any configured one.
        var lic = new OfflineLicenseService(app.Get<IEllaVanDbContext>(), si.Http, new LicensingOptions { ServerUrl = StandIn.Url });
        var before = await lic.EvaluateLicenseAsync();

        // The stand-in refuses refresh too (403 revokes), so a trial that stays a trial asked no server.
        Assert.Equal(before, await lic.RefreshIfDueAsync(force: true));
        // An empty first argument with a well-formed key is sent to the server. The refusal comes
        // back as LIC_REJECTED with a readable message.
        var refused = await Assert.ThrowsAsync<DomainException>(() => lic.ActivateOnlineAsync(string.Empty, WellFormedKey));
        Assert.Equal("LIC_REJECTED", refused.Code);
        Assert.Contains("does not activate", refused.Message);
        Assert.Equal(before, await lic.EvaluateLicenseAsync());
        // Deactivation is refused locally with LIC_NOT_ACTIVE, because a trial has no activation
        // to undo.
        Assert.Equal("LIC_NOT_ACTIVE", (await Assert.ThrowsAsync<DomainException>(() => lic.DeactivateThisPcAsync())).Code);
    }

    [Fact]
    public async Task OfflineActivationNeedsAWellFormedKeyAndASignedCode()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var lic = app.Get<ILicenseService>();
        var request = lic.CreateOfflineRequestCode(WellFormedKey);
        Assert.StartsWith("BZNXREQ1.", request);
        // Surrounding spaces and lower case are normalised away, so the same key always gives the
        // same request code on the same PC.
        Assert.Equal(request, lic.CreateOfflineRequestCode(" " + WellFormedKey.ToLowerInvariant() + " "));
        Assert.Equal("LIC_KEY_FORMAT", Assert.Throws<DomainException>(() => lic.CreateOfflineRequestCode("BZNX-12345")).Code);
        Assert.Equal("LIC_KEY_REQUIRED", Assert.Throws<DomainException>(() => lic.CreateOfflineRequestCode(" ")).Code);

        // Pasting the request code back, or any text, is not a signed activation.
        foreach (var code in new[] { request, "not a code", "" })
            Assert.Equal("LIC_BAD_CODE", (await Assert.ThrowsAsync<DomainException>(() => lic.ImportOfflineActivationAsync(code, WellFormedKey))).Code);
        // None of the rejected imports changed the stored licence.
        Assert.Equal(LicenseStatus.Trial, (await lic.EvaluateLicenseAsync()).EffectiveStatus);

        var info = await lic.GetSupportInfoAsync();
        // The support text quotes the same fingerprint that GetDeviceFingerprint returns, so the
        // two stay comparable when a user reads it out.
        Assert.Contains("PC id: " + lic.GetDeviceFingerprint(), info);
        Assert.Contains("Licence: Free trial — Trial", info);
        Assert.Contains("Key: (not activated)", info);
    }

    [Fact]
    public void TheDesktopSettingPointsTheProgramAtAServer()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["LannoLin:ServerUrl"] = "http://127.0.0.1:5080" }).Build());
        // Registration reads the LannoLin:ServerUrl key from the IConfiguration singleton added
        // above and binds it into the LicensingOptions singleton.
        services.AddEllaVanInfrastructure(new AppPaths(Path.GetTempPath()));
        using var sp = services.BuildServiceProvider();
        Assert.Equal("http://127.0.0.1:5080", sp.GetRequiredService<LicensingOptions>().ServerUrl);
    }
}
