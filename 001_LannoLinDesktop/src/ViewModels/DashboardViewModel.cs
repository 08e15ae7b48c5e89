/*
 * Loads the dashboard's headline metrics, the latest sales and the batches close to expiry for the
 * active business, and exposes them for binding. Each load opens a new DI scope, resolves the
 * reporting, sales and batch services from it, and disposes the scope at the end. The refresh
 * command reruns the same load. The two lists are cleared and refilled in place, so bound views
 * keep the same collection instances.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Engines;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Desktop.ViewModels;

public sealed class DashboardViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;

    /// <summary>
    /// Starts as all-zero metrics, so bindings have a value before the first load finishes.
    /// </summary>
    private DashboardMetrics _metrics = new(0m, 0m, 0m, 0m, 0m, 0m, 0, 0);
    public DashboardMetrics Metrics { get => _metrics; set => SetProperty(ref _metrics, value); }

    public ObservableCollection<SalesInvoice> RecentSales { get; } = [];
    public ObservableCollection<StockBatch> NearExpiryBatches { get; } = [];

    public DashboardViewModel(IServiceProvider services, ActiveBusinessContext ctx)
    {
        _services = services;
        _ctx = ctx;
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public async Task LoadAsync()
    {
        using var scope = _services.CreateScope();
        var reporting = scope.ServiceProvider.GetRequiredService<IReportingService>();
        var salesService = scope.ServiceProvider.GetRequiredService<ISalesService>();
        var batchEngine = scope.ServiceProvider.GetRequiredService<IBatchAllocationEngine>();
        var business = _ctx.Business;
        var warehouse = _ctx.DefaultWarehouse;
        var today = DateOnly.FromDateTime(DateTime.Today);

        // The business's NearExpiryAlertDays sets the window for both the metrics and the
        // near-expiry list below, so the two stay consistent.
        Metrics = await reporting.GetDashboardMetricsAsync(
            business.Id, warehouse.Id, today, business.NearExpiryAlertDays);

        RecentSales.Clear();
        // Asks the sales service for 15 recent sales.
        foreach (var s in await salesService.GetRecentSalesAsync(business.Id, 15))
            RecentSales.Add(s);

        NearExpiryBatches.Clear();
        foreach (var b in await batchEngine.GetNearExpiryBatchesAsync(
                     business.Id, today, business.NearExpiryAlertDays))
            NearExpiryBatches.Add(b);
    }
}
