using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application;
using LannoLin.Application.Services;
using LannoLin.Database;
using LannoLin.Infrastructure;
using LannoLin.Infrastructure.Updates;
using LannoLin.Domain.Enums;

namespace LannoLin.Tests;

/// <summary>
/// The program's own composition (as App.xaml.cs builds it) over a temp data folder.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    public const string AdminPassword = "Secret123";
    public string Root { get; }
    public string DbPath { get; }
    public ServiceProvider Services { get; private set; } = null!;
    public ActiveBusinessContext Ctx { get; private set; } = null!;

    private TestApp(string root) { Root = root; DbPath = Path.Combine(root, "lannolin.db"); }

    public static async Task<TestApp> StartAsync(string? root = null)
    {
        var app = new TestApp(root ?? Directory.CreateTempSubdirectory("lannolin-").FullName);
        var services = new ServiceCollection();
        services.AddEllaVanDatabase(app.DbPath);
        services.AddEllaVanApplication();
        services.AddEllaVanInfrastructure(new AppPaths(app.Root) { DatabasePath = app.DbPath });
        app.Services = services.BuildServiceProvider();
        await app.Services.InitializeDatabaseAsync();
        return app;
    }

    /// <summary>A started app with a business set up by the wizard's own call.</summary>
    public static async Task<TestApp> WithBusinessAsync(bool us = false)
    {
        var app = await StartAsync();
        app.Ctx = await app.Get<IBusinessSetupService>().CompleteInitialSetupAsync(us ? UsSetup() : IndiaSetup());
        return app;
    }

    public static InitialSetupRequest IndiaSetup() => new(
        "Asha Traders", "", BusinessType.Retail, "General", "Asha", "1 MG Road", "Karnataka", "29", "Bengaluru",
        "560001", "9800000000", "asha@example.com", true, "29ABCDE1234F1Z5", "ABCDE1234F",
        FyStart, FyStart.AddYears(1).AddDays(-1), "INV", "Admin", AdminPassword);

    /// <summary>The Indian financial year (April to March) that holds today, so today's flows fall in it.</summary>
    private static DateOnly FyStart => new(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);

    public static InitialSetupRequest UsSetup() => new(
        "Lone Star Goods", "", BusinessType.Retail, "General", "Sam", "1 Main St", "Texas", "TX", "Travis",
        "78701", "5125550100", "sam@example.com", false, "", "", new DateOnly(DateTime.Today.Year, 1, 1), new DateOnly(DateTime.Today.Year, 12, 31),
        "INV", "admin", AdminPassword, TaxRegime.UsSalesTax, "12-3456789",
        new UsTaxLocationInput("Austin", "Travis", "Austin", 6.25m, 0m, 1m, 1m));

    /// <summary>Resolves a service from a fresh scope, as each page action does.</summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public async ValueTask DisposeAsync() => await Services.DisposeAsync();
}
