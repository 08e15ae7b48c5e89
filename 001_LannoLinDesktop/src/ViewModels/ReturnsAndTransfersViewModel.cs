/*
 * The view model backs a page for issuing a return against one line of a finalized sale or
 * purchase, moving stock between warehouses, and adding a warehouse. LoadAsync fills the bound
 * lists for the active business from the database and two services. Choosing a sale or purchase
 * refills its item list and preselects the first item. Each command opens its own DI scope, calls
 * a service or the database, writes the outcome to Feedback on success, then reruns LoadAsync. Any
 * exception is caught and shown as its message instead of being rethrown.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Services;
using LannoLin.Desktop.Helpers;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Desktop.ViewModels;

/// <summary>
/// Returns & Transfers page — Credit Note (SalesReturn), Debit Note (PurchaseReturn),
/// inter-warehouse stock transfer, and create-warehouse.
/// </summary>
public sealed class ReturnsAndTransfersViewModel : BaseViewModel
{
    /// <summary>
    /// Root provider. A new scope is created per load or command, so each context and service
    /// instance lives only for that one call.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    /// <summary>
    /// Receives the same text as Feedback after a successful credit note, debit note or transfer;
    /// warehouse creation does not call it.
    /// </summary>
    private readonly Action<string> _notify;

    public ObservableCollection<SalesInvoice> FinalizedSales { get; } = new();
    public ObservableCollection<SalesItem> SelectedSaleItems { get; } = new();
    public ObservableCollection<PurchaseInvoice> FinalizedPurchases { get; } = new();
    public ObservableCollection<PurchaseItem> SelectedPurchaseItems { get; } = new();
    public ObservableCollection<Warehouse> Warehouses { get; } = new();
    public ObservableCollection<ProductListItem> Products { get; } = new();

    private SalesInvoice? _selectedSale;
    public SalesInvoice? SelectedSale
    {
        get => _selectedSale;
        // LoadSaleItems runs on every assignment, even when SetProperty sees the same value.
        set { SetProperty(ref _selectedSale, value); LoadSaleItems(); }
    }
    /// <summary>
    /// Plain auto-property with no change notification, so LoadSaleItems raises it by hand after
    /// assigning it.
    /// </summary>
    public SalesItem? SelectedSaleItem { get; set; }
    /// <summary>
    /// Passed unchanged to the returns service; any check on the quantity happens there.
    /// </summary>
    public decimal SalesReturnQty { get; set; } = 1m;
    public string SalesReturnReason { get; set; } = "Customer Return";

    private PurchaseInvoice? _selectedPurchase;
    public PurchaseInvoice? SelectedPurchase
    {
        get => _selectedPurchase;
        set { SetProperty(ref _selectedPurchase, value); LoadPurchaseItems(); }
    }
    public PurchaseItem? SelectedPurchaseItem { get; set; }
    public decimal PurchaseReturnQty { get; set; } = 1m;
    public string PurchaseReturnReason { get; set; } = "Supplier Return";

    /// <summary>
    /// LoadAsync presets this to the first warehouse and DestinationWarehouse to the last, through
    /// plain setters that raise no notification.
    /// </summary>
    public Warehouse? SourceWarehouse { get; set; }
    public Warehouse? DestinationWarehouse { get; set; }
    public ProductListItem? TransferProduct { get; set; }
    public decimal TransferQty { get; set; } = 1m;
    public string NewWarehouseName { get; set; } = string.Empty;

    private string _feedback = string.Empty;
    public string Feedback { get => _feedback; set => SetProperty(ref _feedback, value); }

    public AsyncRelayCommand IssueCreditNoteCommand { get; }
    public AsyncRelayCommand IssueDebitNoteCommand { get; }
    public AsyncRelayCommand TransferStockCommand { get; }
    public AsyncRelayCommand CreateWarehouseCommand { get; }

    public ReturnsAndTransfersViewModel(IServiceProvider services, ActiveBusinessContext ctx, Action<string> notify)
    {
        _services = services;
        _ctx = ctx;
        _notify = notify;

        IssueCreditNoteCommand = new AsyncRelayCommand(_ => IssueCreditNoteAsync());
        IssueDebitNoteCommand = new AsyncRelayCommand(_ => IssueDebitNoteAsync());
        TransferStockCommand = new AsyncRelayCommand(_ => TransferStockAsync());
        CreateWarehouseCommand = new AsyncRelayCommand(_ => CreateWarehouseAsync());
    }

    /// <summary>
    /// Runs on page load and again after every successful command, so the lists reflect the new
    /// documents, stock and warehouses.
    /// </summary>
    public async Task LoadAsync()
    {
        // The scope and its context are disposed when the method returns, but the loaded entities
        // stay in the collections.
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LannoLin.Application.Interfaces.IEllaVanDbContext>();
        var trf = scope.ServiceProvider.GetRequiredService<IWarehouseTransferService>();
        var prod = scope.ServiceProvider.GetRequiredService<IProductService>();

        FinalizedSales.Clear();
        // Only the 30 newest finalized sales invoices and bills of the active business are offered, with items
        // and products loaded eagerly. Items of older sales cannot be picked on this page.
        foreach (var s in await db.SalesInvoices.Include(x => x.Items).ThenInclude(i => i.Product)
            .Where(x => x.BusinessId == _ctx.Business.Id && x.Status == DocumentStatus.Finalized && (x.DocumentType == SalesDocumentType.TaxInvoice || x.DocumentType == SalesDocumentType.BillOfSupply))
            .OrderByDescending(x => x.CreatedAtUtc).Take(30).ToListAsync())
            FinalizedSales.Add(s);

        FinalizedPurchases.Clear();
        // Same rule as sales: the 30 newest finalized purchase invoices, with items and products
        // eagerly loaded.
        foreach (var p in await db.PurchaseInvoices.Include(x => x.Items).ThenInclude(i => i.Product)
            .Where(x => x.BusinessId == _ctx.Business.Id && x.Status == DocumentStatus.Finalized && x.DocumentType == PurchaseDocumentType.PurchaseInvoice)
            .OrderByDescending(x => x.CreatedAtUtc).Take(30).ToListAsync())
            FinalizedPurchases.Add(p);

        Warehouses.Clear();
        foreach (var w in await trf.GetWarehousesAsync(_ctx.Business.Id))
            Warehouses.Add(w);
        // With warehouses A, B and C, source becomes A and destination C. With one warehouse both
        // are the same entry, and with none both are null, so a transfer returns early.
        SourceWarehouse = Warehouses.FirstOrDefault();
        DestinationWarehouse = Warehouses.LastOrDefault();

        Products.Clear();
        // Products are searched against the default warehouse with null as the third argument. The
        // list is not refreshed when the source warehouse changes.
        foreach (var p in await prod.SearchProductsAsync(_ctx.Business.Id, _ctx.DefaultWarehouse.Id, null))
            Products.Add(p);
        TransferProduct = Products.FirstOrDefault();
    }

    /// <summary>
    /// Reads the Items already loaded by the Include in LoadAsync, so no query is needed. A null
    /// sale clears the list but leaves SelectedSaleItem as it was.
    /// </summary>
    private void LoadSaleItems()
    {
        SelectedSaleItems.Clear();
        if (SelectedSale is null) return;
        foreach (var it in SelectedSale.Items) SelectedSaleItems.Add(it);
        SelectedSaleItem = SelectedSaleItems.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedSaleItem));
    }

    /// <summary>
    /// Mirrors LoadSaleItems for purchases, reading the Items eagerly loaded by LoadAsync.
    /// </summary>
    private void LoadPurchaseItems()
    {
        SelectedPurchaseItems.Clear();
        if (SelectedPurchase is null) return;
        foreach (var it in SelectedPurchase.Items) SelectedPurchaseItems.Add(it);
        SelectedPurchaseItem = SelectedPurchaseItems.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedPurchaseItem));
    }

    private async Task IssueCreditNoteAsync()
    {
        // Any failure, including one raised by the service, becomes the Feedback text, and _notify
        // is not called.
        try
        {
            // Missing selections return silently without changing Feedback.
            if (SelectedSale is null || SelectedSaleItem is null) return;
            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IReturnsAndVouchersService>();
            // Each note carries one line, the selected item's product and quantity, and the refund
            // mode is fixed to Cash.
            var r = await svc.CreateSalesReturnAsync(SelectedSale.Id,
                new[] { new ReturnLineInput(SelectedSaleItem.ProductId, SalesReturnQty) },
                SalesReturnReason, PaymentMode.Cash);
            Feedback = $"Credit Note {r.InvoiceNumber} issued ({Money.Format(r.GrandTotal)}).";
            _notify(Feedback);
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    private async Task IssueDebitNoteAsync()
    {
        try
        {
            if (SelectedPurchase is null || SelectedPurchaseItem is null) return;
            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IReturnsAndVouchersService>();
            // Same single-line shape as the credit note, but no payment mode is passed.
            var r = await svc.CreatePurchaseReturnAsync(SelectedPurchase.Id,
                new[] { new ReturnLineInput(SelectedPurchaseItem.ProductId, PurchaseReturnQty) },
                PurchaseReturnReason);
            // The purchase return exposes its number as PurchaseNumber, not InvoiceNumber.
            Feedback = $"Debit Note {r.PurchaseNumber} issued ({Money.Format(r.GrandTotal)}).";
            _notify(Feedback);
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    private async Task CreateWarehouseAsync()
    {
        try
        {
            // A blank or whitespace-only name returns without saving or setting Feedback.
            if (string.IsNullOrWhiteSpace(NewWarehouseName)) return;
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<LannoLin.Application.Interfaces.IEllaVanDbContext>();
            db.Warehouses.Add(new Warehouse
            {
                BusinessId = _ctx.Business.Id,
                BranchId = _ctx.DefaultBranch.Id,
                Name = NewWarehouseName.Trim(),
                Code = $"WH{Warehouses.Count + 1:D2}"
            });
            await db.SaveChangesAsync();
            // This property has no notifying setter, so the change is raised by hand to clear the
            // bound text box.
            NewWarehouseName = string.Empty;
            OnPropertyChanged(nameof(NewWarehouseName));
            Feedback = "Warehouse created.";
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    private async Task TransferStockAsync()
    {
        try
        {
            // Returns silently if any of the three selections is null.
            if (SourceWarehouse is null || DestinationWarehouse is null || TransferProduct is null) return;
            using var scope = _services.CreateScope();
            var trf = scope.ServiceProvider.GetRequiredService<IWarehouseTransferService>();
            await trf.TransferStockAsync(_ctx.Business.Id, _ctx.DefaultBranch.Id,
                SourceWarehouse.Id, DestinationWarehouse.Id,
                TransferProduct.Id, TransferQty, "Inter-warehouse transfer");
            // The message is built from the current selections before LoadAsync resets them.
            Feedback = $"Transferred {TransferQty} {TransferProduct.BaseUnitCode} of {TransferProduct.Name} to {DestinationWarehouse.Name}.";
            _notify(Feedback);
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }
}
