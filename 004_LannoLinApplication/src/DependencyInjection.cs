/*
 * Registers the application layer's engines and services with the dependency injection container.
 * Each interface is bound to one implementation with scoped lifetime, so consumers within a DI
 * scope share one instance and each new scope gets a fresh one.
 */
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Engines;
using LannoLin.Application.Services;

namespace LannoLin.Application;

public static class DependencyInjection
{
    /// <summary>
    /// Extension method on IServiceCollection; call it before the service provider is built, since
    /// a provider already built does not see later registrations.
    /// </summary>
    public static IServiceCollection AddEllaVanApplication(this IServiceCollection services)
    {
        services.AddScoped<IGstEngine, GstEngine>();
        services.AddScoped<IAccountingEngine, AccountingEngine>();
        services.AddScoped<IInventoryEngine, InventoryEngine>();
        services.AddScoped<IBatchAllocationEngine, BatchAllocationEngine>();
        // Every consumer of ISalesTaxEngine receives the US implementation; no other sales tax
        // engine is registered here.
        services.AddScoped<ISalesTaxEngine, UsSalesTaxEngine>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IAuthorizationService, AuthorizationService>();
        services.AddScoped<IBusinessSetupService, BusinessSetupService>();

        // Application services
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IPurchaseService, PurchaseService>();
        services.AddScoped<ISalesService, SalesService>();
        services.AddScoped<IPartyService, PartyService>();
        services.AddScoped<IReportingService, ReportingService>();
        services.AddScoped<ISalesTaxJurisdictionService, SalesTaxJurisdictionService>();
        services.AddScoped<IPartyPaymentService, PartyPaymentService>();
        services.AddScoped<IReturnsAndVouchersService, ReturnsAndVouchersService>();
        services.AddScoped<IWarehouseTransferService, WarehouseTransferService>();
        services.AddScoped<IExportService, ExportService>();
        services.AddScoped<IPrinterSettingsService, PrinterSettingsService>();
        services.AddScoped<IHsnReferenceService, HsnReferenceService>();
        services.AddScoped<IAuditIntegrityService, AuditIntegrityService>();

        // Returning the collection lets callers chain further registrations.
        return services;
    }
}
