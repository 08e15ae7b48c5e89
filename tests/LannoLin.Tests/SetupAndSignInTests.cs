/*
 * Checks, through the app's own service wiring over a temporary data folder, that the setup
 * wizard's call leaves a working business: India and US setups, password sign-in with lockout, and
 * a restart over the same folder. Each test builds and disposes its own TestApp, so no database is
 * shared between tests.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Database;
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;
using Xunit;

namespace LannoLin.Tests;

public sealed class SetupAndSignInTests
{
    [Fact]
    public async Task IndiaSetupCreatesAnOwnerWhoSignsInWithPermissions()
    {
        await using var app = await TestApp.WithBusinessAsync();
        Assert.Equal(TaxRegime.IndiaGst, app.Ctx.Business.TaxRegime);
        Assert.NotNull(app.Ctx.DefaultWarehouse);

        // The setup request spells the user name "Admin", so this sign-in relies on the name
        // matching without regard to case.
        var user = await app.Get<IAuthService>().AuthenticateAsync(app.Ctx.Business.Id, "admin", TestApp.AdminPassword);
        var perms = await app.Get<IAuthorizationService>().GetUserPermissionsAsync(user!.Id);
        Assert.Contains("Sales.View", perms);
        Assert.Contains("Users.Manage", perms);
    }

    [Fact]
    public async Task UsSetupStoresTheTaxLocationAsTheDefaultJurisdiction()
    {
        await using var app = await TestApp.WithBusinessAsync(us: true);
        Assert.Equal("USD", app.Ctx.Business.CurrencyCode);
        var jurisdiction = Assert.Single(await app.Get<IEllaVanDbContext>().SalesTaxJurisdictions.ToListAsync());
        Assert.Equal("TX", jurisdiction.StateCode);
        // The US setup passes rates of 6.25, 0, 1 and 1 percent, so the four stored parts must add
        // back to 8.25.
        Assert.Equal(8.25m, jurisdiction.StateRatePercent + jurisdiction.CountyRatePercent + jurisdiction.CityRatePercent + jurisdiction.SpecialRatePercent);
    }

    [Fact]
    public async Task WrongPasswordsAreRefusedAndTheFifthLocksTheAccount()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var id = app.Ctx.Business.Id;
        for (var i = 0; i < 5; i++)
        {
            var ex = await Assert.ThrowsAsync<DomainException>(() => app.Get<IAuthService>().AuthenticateAsync(id, "admin", "wrong-pass1"));
            Assert.Equal("AUTH_INVALID_CREDENTIALS", ex.Code);
        }
        // The correct password still fails here, so the lock set by the fifth miss outlasts a
        // right answer.
        var locked = await Assert.ThrowsAsync<DomainException>(() => app.Get<IAuthService>().AuthenticateAsync(id, "admin", TestApp.AdminPassword));
        Assert.Equal("AUTH_LOCKED", locked.Code);
    }

    [Fact]
    public async Task ASecondStartMigratesNothingAndKeepsTheData()
    {
        string root;
        // The first app is disposed when this statement ends, so the second opens the same
        // database file only after the first has let go of it.
        await using (var first = await TestApp.WithBusinessAsync()) root = first.Root;
        await using var second = await TestApp.StartAsync(root);
        var db = second.Services.CreateScope().ServiceProvider.GetRequiredService<EllaVanDbContext>();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
        Assert.True(await second.Get<IBusinessSetupService>().IsSetupCompletedAsync());
    }
}
