using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;

namespace LannoLin.Database;

public static class DependencyInjection
{
    public static IServiceCollection AddEllaVanDatabase(this IServiceCollection services, string dbPath)
    {
        services.AddDbContext<EllaVanDbContext>(o => o.UseSqlite($"Data Source={dbPath}"));
        services.AddScoped<IEllaVanDbContext>(sp => sp.GetRequiredService<EllaVanDbContext>());
        return services;
    }

    /// <summary>
    /// Runs on every start: brings the schema up to date (a restored older backup is migrated
    /// here) and tops up the permission catalogue and the Owner/Administrator links.
    /// </summary>
    public static async Task InitializeDatabaseAsync(this IServiceProvider services, CancellationToken ct = default)
    {
        using var scope = services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<EllaVanDbContext>().Database.MigrateAsync(ct);
        await scope.ServiceProvider.GetRequiredService<IAuthorizationService>().SeedPermissionsAsync(ct);
    }
}
