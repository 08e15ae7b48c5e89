/*
 * Wires the infrastructure layer into a dependency injection container. One AppPaths instance and
 * one LicensingOptions instance are registered as singletons and shared by all the other services.
 * The backup, sync, printing, barcode, import, migration and licensing services are scoped, so
 * each scope gets its own instance. The update and bug-report services are built by factory
 * lambdas that resolve their dependencies from the same container and pass null as their last
 * constructor argument.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Interfaces;
using LannoLin.Infrastructure.Backup;
using LannoLin.Infrastructure.Licensing;
using LannoLin.Infrastructure.Migration;
using LannoLin.Infrastructure.Printing;
using LannoLin.Infrastructure.Updates;

namespace LannoLin.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// Takes an optional AppPaths so a caller can supply its own folder layout, and returns the
    /// same collection so further registrations can be chained.
    /// </summary>
    public static IServiceCollection AddEllaVanInfrastructure(this IServiceCollection services, AppPaths? paths = null)
    {
        // Registered as a ready-made instance, so every resolution returns this one object. With
        // no argument, it is built over DefaultDataFolder.
        services.AddSingleton(paths ?? new AppPaths(AppPaths.DefaultDataFolder()));
        services.AddScoped<IBackupService, EncryptedBackupService>();
        services.AddScoped<IBackupRetentionService, BackupRetentionService>();
        services.AddScoped<ICloudSyncQueueService, CloudSyncQueueService>();
        services.AddScoped<IInvoicePdfService, InvoicePdfService>();
        services.AddScoped<IThermalReceiptService, ThermalReceiptService>();
        services.AddScoped<IBrandingImageService, BrandingImageService>();
        services.AddScoped<IRawPrinterService, RawPrinterHelper>();
        services.AddScoped<IBarcodeService, BarcodeService>();
        services.AddScoped<ICsvProductImportService, CsvProductImportService>();
        services.AddScoped<IMappedMigrationService, MappedMigrationService>();
        services.AddScoped<ITallyXmlMigrationAdapter, TallyXmlMigrationAdapter>();
        // A single options instance is shared by every consumer, including the update and
        // bug-report factories below. The Desktop's appsettings key LannoLin:ServerUrl, when set, points it at a server.
        services.AddSingleton(sp => sp.GetService<IConfiguration>()?["LannoLin:ServerUrl"] is { Length: > 0 } url
            ? new LicensingOptions { UseSystemMarkers = true, ServerUrl = url } : new LicensingOptions { UseSystemMarkers = true });
        services.AddScoped<ILicenseService, OfflineLicenseService>();
        services.AddScoped<ILicenseGate, LicenseGate>();
        // GetRequiredService throws when a dependency such as IEllaVanDbContext is not registered.
        // That makes resolving this service fail at the point it is requested, not when the
        // container is built.
        services.AddScoped<IAppUpdateService>(sp => new AppUpdateService(
            sp.GetRequiredService<IEllaVanDbContext>(),
            sp.GetRequiredService<LicensingOptions>(),
            sp.GetRequiredService<AppPaths>(),
            null));
        services.AddScoped<IBugReportService>(sp => new BugReportService(
            sp.GetRequiredService<IEllaVanDbContext>(),
            sp.GetRequiredService<ILicenseService>(),
            sp.GetRequiredService<LicensingOptions>(),
            sp.GetRequiredService<AppPaths>(),
            null));
        return services;
    }
}
