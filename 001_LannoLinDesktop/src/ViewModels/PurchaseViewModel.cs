/*
 * Backs a purchase-entry screen that records a one-line purchase from a supplier into the
 * business's default branch and warehouse. LoadAsync fills the supplier, product and
 * recent-purchase lists and selects the first supplier and product. FinalizePurchaseAsync
 * validates the form and builds the request from the selected product's stored data plus the form
 * values. It then reports the result through Feedback and the notify callback and reloads.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Desktop.ViewModels;

namespace LannoLin.Desktop.ViewModels;

public sealed class PurchaseViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    private readonly Action<string> _notify;

    public ObservableCollection<Supplier> Suppliers { get; } = [];
    public ObservableCollection<ProductListItem> Products { get; } = [];
    public ObservableCollection<PurchaseInvoice> RecentPurchases { get; } = [];

    public Supplier? SelectedSupplier { get; set; }
    public ProductListItem? SelectedProduct { get; set; }
    public string SupplierInvoiceNumber { get; set; } = string.Empty;
    /// <summary>
    /// Quantity defaults to 1, and a rate of 0 means the product's stored purchase price is used.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;
    public decimal PurchaseRate { get; set; }
    public string BatchNumber { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public decimal PaidAmount { get; set; }

    private string _feedback = string.Empty;
    public string Feedback { get => _feedback; set => SetProperty(ref _feedback, value); }

    public AsyncRelayCommand FinalizePurchaseCommand { get; }

    public PurchaseViewModel(IServiceProvider services, ActiveBusinessContext ctx, Action<string> notify)
    {
        _services = services;
        _ctx = ctx;
        _notify = notify;
        FinalizePurchaseCommand = new AsyncRelayCommand(_ => FinalizePurchaseAsync());
    }

    public async Task LoadAsync()
    {
        using var scope = _services.CreateScope();
        var partyService = scope.ServiceProvider.GetRequiredService<IPartyService>();
        var prodService = scope.ServiceProvider.GetRequiredService<IProductService>();
        var purchaseService = scope.ServiceProvider.GetRequiredService<IPurchaseService>();

        Suppliers.Clear();
        foreach (var s in await partyService.GetSuppliersAsync(_ctx.Business.Id))
        {
            Suppliers.Add(s);
        }
        // Each load resets the selection to the first supplier, or to null when there are none;
        // products are handled the same way.
        SelectedSupplier = Suppliers.FirstOrDefault();

        Products.Clear();
        // Lists every product in the default warehouse, since no search text is passed here.
        foreach (var p in await prodService.SearchProductsAsync(_ctx.Business.Id, _ctx.DefaultWarehouse.Id))
        {
            Products.Add(p);
        }
        SelectedProduct = Products.FirstOrDefault();

        RecentPurchases.Clear();
        foreach (var pr in await purchaseService.GetRecentPurchasesAsync(_ctx.Business.Id))
        {
            RecentPurchases.Add(pr);
        }
    }

    private async Task FinalizePurchaseAsync()
    {
        try
        {
            Feedback = string.Empty;
            // A missing supplier or product, or a quantity of zero or less, stops the method
            // before any service is resolved.
            if (SelectedSupplier is null || SelectedProduct is null || Quantity <= 0m)
            {
                Feedback = "Select a supplier, product, and valid quantity.";
                return;
            }

            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IEllaVanDbContext>();
            // The product is re-read without tracking to get its base unit, purchase price and
            // MRP.
            var product = await db.Products.AsNoTracking().FirstAsync(p => p.Id == SelectedProduct.Id);
            var purchaseService = scope.ServiceProvider.GetRequiredService<IPurchaseService>();

            var purchase = await purchaseService.FinalizePurchaseAsync(new CreatePurchaseRequest(
                BusinessId: _ctx.Business.Id,
                BranchId: _ctx.DefaultBranch.Id,
                WarehouseId: _ctx.DefaultWarehouse.Id,
                FinancialYearId: _ctx.CurrentFinancialYear.Id,
                SupplierId: SelectedSupplier.Id,
                SupplierInvoiceNumber: string.IsNullOrWhiteSpace(SupplierInvoiceNumber) ? "SUP-INV" : SupplierInvoiceNumber,
                PurchaseDate: DateOnly.FromDateTime(DateTime.Today),
                DueDate: null,
                FreightCharges: 0m,
                OtherCharges: 0m,
                PaidAmount: PaidAmount,
                PaymentMode: LannoLin.Domain.Enums.PaymentMode.Cash,
                Notes: null,
                Items: [
                    new PurchaseLineInput(product.Id, product.BaseUnitId, Quantity, 0m,
                        PurchaseRate > 0m ? PurchaseRate : product.PurchasePrice, product.Mrp, 0m,
                        BatchNumber, null,
                        ExpiryDate.HasValue ? DateOnly.FromDateTime(ExpiryDate.Value) : null)
                ]));

            Feedback = $"Purchase {purchase.PurchaseNumber} finalized ({Helpers.Money.Format(purchase.GrandTotal)}).";
            _notify(Feedback);
            // Reloading resets the supplier and product selection, while quantity, rate, batch,
            // expiry and paid amount keep their values.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Errors, including a product that no longer exists, are shown as a message and skip
            // the reload.
            Feedback = "Error: " + ex.Message;
        }
    }
}
