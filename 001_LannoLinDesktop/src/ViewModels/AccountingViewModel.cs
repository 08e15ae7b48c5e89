/*
 * Loads read-only accounting reports for the active business into bindable properties and grid
 * collections. LoadAsync opens one DI scope, resolves the accounting engine and the reporting
 * service from it, and awaits each report in turn, all dated to the local today. RefreshCommand
 * just reruns LoadAsync. The three collections are cleared and refilled in place, so bound grids
 * keep the same instances.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Engines;
using LannoLin.Application.Services;

namespace LannoLin.Desktop.ViewModels;

/// <summary>
/// The Accounting tab: trial balance, P&amp;L, balance sheet, cash flow,
/// receivable ageing and stock velocity, all read-only. Nothing here writes
/// anything.
/// </summary>
public sealed class AccountingViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;

    private ProfitAndLossReport? _pnl;
    private BalanceSheetReport? _bs;
    private CashFlowSummary? _cashFlow;

    public ObservableCollection<TrialBalanceRow> TrialBalance { get; } = new();
    public ObservableCollection<PartyAgeingRow> AgeingRows { get; } = new();
    public ObservableCollection<StockVelocityRow> VelocityRows { get; } = new();

    public AccountingViewModel(IServiceProvider services, ActiveBusinessContext ctx)
    {
        _services = services;
        _ctx = ctx;
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
    }

    public ProfitAndLossReport? Pnl { get => _pnl; set => SetProperty(ref _pnl, value); }
    public BalanceSheetReport? Bs { get => _bs; set => SetProperty(ref _bs, value); }
    public CashFlowSummary? CashFlow { get => _cashFlow; set => SetProperty(ref _cashFlow, value); }

    public AsyncRelayCommand RefreshCommand { get; }

    public async Task LoadAsync()
    {
        // The scope owns both resolved services and is disposed when LoadAsync returns, so a fresh
        // pair is resolved on every refresh.
        using var scope = _services.CreateScope();
        var acc = scope.ServiceProvider.GetRequiredService<IAccountingEngine>();
        var rep = scope.ServiceProvider.GetRequiredService<IReportingService>();

        var today = DateOnly.FromDateTime(DateTime.Today);

        TrialBalance.Clear();
        foreach (var row in await acc.GetTrialBalanceAsync(_ctx.Business.Id, today))
            TrialBalance.Add(row);

        // P&L and cash flow span the current financial year from its start date up to today, while
        // trial balance, balance sheet and ageing are as at today.
        Pnl = await acc.GetProfitAndLossAsync(_ctx.Business.Id, _ctx.CurrentFinancialYear.StartDate, today);
        Bs = await acc.GetBalanceSheetAsync(_ctx.Business.Id, today);
        CashFlow = await rep.GetCashFlowSummaryAsync(_ctx.Business.Id, _ctx.CurrentFinancialYear.StartDate, today);

        AgeingRows.Clear();
        foreach (var row in await rep.GetReceivableAgeingAsync(_ctx.Business.Id, today))
            AgeingRows.Add(row);

        VelocityRows.Clear();
        // Velocity covers only the default warehouse over a trailing 30-day window: from
        // today.AddDays(-30) through today.
        foreach (var row in await rep.GetStockVelocityAsync(_ctx.Business.Id, _ctx.DefaultWarehouse.Id, today.AddDays(-30), today))
            VelocityRows.Add(row);
    }
}
