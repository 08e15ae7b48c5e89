/*
 * Backs a product screen: it lists and searches a business's products in its default warehouse,
 * creates new products, edits the selected one and posts stock adjustments against it. Each
 * operation opens its own DI scope and resolves the product service, plus the database context
 * where needed. It calls the service with IDs taken from the shared ActiveBusinessContext, reports
 * the outcome through Feedback and the notify callback, and reruns LoadAsync so the list reflects
 * the change. Selecting a product copies its values into the Edit fields that the update command
 * sends back. Editing and adjusting are gated by the permission flags given at construction.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using LannoLin.Desktop.ViewModels;

namespace LannoLin.Desktop.ViewModels;

public sealed class ProductsViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    /// <summary>
    /// May be null; it is passed as-is as the acting user to the update and stock-adjust calls.
    /// </summary>
    private readonly Guid? _currentUserId;
    private readonly Action<string> _notify;

    public ObservableCollection<ProductListItem> Products { get; } = [];
    public ObservableCollection<UnitOfMeasure> Units { get; } = [];

    /// <summary>
    /// The Edit and Adjust fields are plain auto-properties with no change notification of their
    /// own, so the SelectedProduct setter raises it for them by hand.
    /// </summary>
    public string EditName { get; set; } = string.Empty;
    public string EditHsn { get; set; } = string.Empty;
    public decimal EditGstRate { get; set; }
    public decimal EditPurchasePrice { get; set; }
    public decimal EditSellingPrice { get; set; }
    public decimal EditMrp { get; set; }
    public decimal EditMinStock { get; set; }
    public decimal AdjustDeltaQty { get; set; }
    public string AdjustReason { get; set; } = string.Empty;

    public string SearchQuery { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;
    public string NewSku { get; set; } = string.Empty;
    public string NewBarcode { get; set; } = string.Empty;
    public decimal NewPurchasePrice { get; set; }
    public decimal NewSellingPrice { get; set; }
    public decimal NewMrp { get; set; }
    /// <summary>
    /// New-product form defaults: GST 18% and stock tracking on, while every other value starts at
    /// zero, false or empty.
    /// </summary>
    public decimal NewGstRate { get; set; } = 18m;
    public string NewHsn { get; set; } = string.Empty;
    public decimal NewOpeningStock { get; set; }
    public decimal NewMinStock { get; set; }
    public bool NewTrackStock { get; set; } = true;
    public bool NewTrackBatches { get; set; }
    public bool NewTrackExpiry { get; set; }
    public bool NewIsSalesTaxExempt { get; set; }

    /// <summary>
    /// IsUs is true only for the US sales-tax regime, and IsIndia is its negation, so any other
    /// regime counts as India.
    /// </summary>
    public bool IsUs => _ctx.Business.TaxRegime == TaxRegime.UsSalesTax;
    public bool IsIndia => !IsUs;

    public bool CanEditProducts { get; }
    public bool CanAdjustStock { get; }

    private ProductListItem? _selectedProduct;
    public ProductListItem? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            SetProperty(ref _selectedProduct, value);
            // Clearing the selection to null leaves the Edit fields holding the last product's
            // values.
            if (value is not null)
            {
                EditName = value.Name;
                EditHsn = value.HsnSacCode ?? string.Empty;
                EditGstRate = value.GstRatePercent;
                EditPurchasePrice = value.PurchasePrice;
                EditSellingPrice = value.SellingPrice;
                EditMrp = value.Mrp;
                EditMinStock = value.MinimumStockLevel;
                // A new selection resets any pending stock adjustment, so a delta typed for one
                // product is not carried over to the next.
                AdjustDeltaQty = 0m;
                AdjustReason = string.Empty;
                OnPropertyChanged(nameof(EditName));
                OnPropertyChanged(nameof(EditHsn));
                OnPropertyChanged(nameof(EditGstRate));
                OnPropertyChanged(nameof(EditPurchasePrice));
                OnPropertyChanged(nameof(EditSellingPrice));
                OnPropertyChanged(nameof(EditMrp));
                OnPropertyChanged(nameof(EditMinStock));
                OnPropertyChanged(nameof(AdjustDeltaQty));
                OnPropertyChanged(nameof(AdjustReason));
            }
        }
    }

    public UnitOfMeasure? SelectedUnit { get; set; }

    private string _feedback = string.Empty;
    public string Feedback { get => _feedback; set => SetProperty(ref _feedback, value); }

    public AsyncRelayCommand SearchCommand { get; }
    public AsyncRelayCommand AddProductCommand { get; }
    public AsyncRelayCommand UpdateProductCommand { get; }
    public AsyncRelayCommand AdjustStockCommand { get; }

    public ProductsViewModel(IServiceProvider services, ActiveBusinessContext ctx, Guid? currentUserId, bool canEditProducts, bool canAdjustStock, Action<string> notify)
    {
        _services = services;
        _ctx = ctx;
        _currentUserId = currentUserId;
        CanEditProducts = canEditProducts;
        CanAdjustStock = canAdjustStock;
        _notify = notify;
        SearchCommand = new AsyncRelayCommand(_ => LoadAsync());
        AddProductCommand = new AsyncRelayCommand(_ => AddProductAsync());
        // The second lambda gates update and adjust on both the permission flag and a current
        // selection; search and add have no such check.
        UpdateProductCommand = new AsyncRelayCommand(_ => UpdateSelectedProductAsync(), _ => CanEditProducts && SelectedProduct is not null);
        AdjustStockCommand = new AsyncRelayCommand(_ => AdjustSelectedStockAsync(), _ => CanAdjustStock && SelectedProduct is not null);
    }

    public async Task LoadAsync()
    {
        // Services come from a fresh scope that is disposed when the method returns, so each load
        // gets its own database context.
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IEllaVanDbContext>();
        var prodService = scope.ServiceProvider.GetRequiredService<IProductService>();

        // Units are fetched only on the first load and kept afterwards, so later searches reuse
        // them and keep the chosen unit.
        if (Units.Count == 0)
        {
            foreach (var unit in await db.UnitsOfMeasure.Where(u => u.BusinessId == _ctx.Business.Id).ToListAsync())
            {
                Units.Add(unit);
            }
            SelectedUnit = Units.FirstOrDefault();
        }

        // Products are replaced on every call using the current SearchQuery, limited to the
        // business and its default warehouse.
        Products.Clear();
        foreach (var p in await prodService.SearchProductsAsync(_ctx.Business.Id, _ctx.DefaultWarehouse.Id, SearchQuery))
        {
            Products.Add(p);
        }
    }
    private async Task AddProductAsync()
    {
        try
        {
            Feedback = string.Empty;
            // Without a unit the method returns silently and leaves Feedback empty.
            if (SelectedUnit is null)
            {
                return;
            }

            using var scope = _services.CreateScope();
            var prodService = scope.ServiceProvider.GetRequiredService<IProductService>();
            // Fixed choices: every product is Goods, cess is 0, it is not tax inclusive, and the
            // wholesale price equals the selling price. MRP falls back to the selling price when
            // it is not positive, so selling 120 with MRP 0 sends 120. The exempt flag is sent
            // only under the US regime and is false elsewhere, whatever the checkbox says.
            var product = await prodService.CreateProductAsync(new CreateProductRequest(
                BusinessId: _ctx.Business.Id,
                BranchId: _ctx.DefaultBranch.Id,
                WarehouseId: _ctx.DefaultWarehouse.Id,
                FinancialYearId: _ctx.CurrentFinancialYear.Id,
                Name: NewName,
                Sku: NewSku,
                PrimaryBarcode: NewBarcode,
                ProductType: ProductType.Goods,
                BaseUnitId: SelectedUnit.Id,
                HsnSacCode: NewHsn,
                GstRatePercent: NewGstRate,
                CessRatePercent: 0m,
                PurchasePrice: NewPurchasePrice,
                SellingPrice: NewSellingPrice,
                WholesalePrice: NewSellingPrice,
                Mrp: NewMrp > 0m ? NewMrp : NewSellingPrice,
                IsTaxInclusive: false,
                MinimumStockLevel: NewMinStock,
                TrackStock: NewTrackStock,
                TrackBatches: NewTrackBatches,
                TrackExpiry: NewTrackExpiry,
                OpeningStockQty: NewOpeningStock,
                IsSalesTaxExempt: IsUs && NewIsSalesTaxExempt));

            Feedback = $"Product '{product.Name}' ({product.Sku}) created.";
            _notify(Feedback);
            // Only name, SKU, barcode and opening stock are cleared; prices, tax and tracking
            // settings stay for the next entry.
            NewName = string.Empty;
            NewSku = string.Empty;
            NewBarcode = string.Empty;
            NewOpeningStock = 0m;
            OnPropertyChanged(nameof(NewName));
            OnPropertyChanged(nameof(NewSku));
            OnPropertyChanged(nameof(NewBarcode));
            OnPropertyChanged(nameof(NewOpeningStock));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Any failure, including one from the service, ends here: only the message is shown
            // and the list is not reloaded.
            Feedback = "Error: " + ex.Message;
        }
    }

    private async Task UpdateSelectedProductAsync()
    {
        if (SelectedProduct is null)
        {
            return;
        }

        try
        {
            using var scope = _services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IProductService>();
            var db = scope.ServiceProvider.GetRequiredService<IEllaVanDbContext>();
            // Tax inclusiveness is not editable here, so the stored value is read back and resent
            // unchanged. FirstAsync throws if the product no longer exists, and that lands in the
            // catch.
            var isTaxInclusive = await db.Products.Where(p => p.Id == SelectedProduct.Id).Select(p => p.IsTaxInclusive).FirstAsync();
            // The wholesale price is overwritten with the edited selling price.
            var updated = await service.UpdateProductAsync(new UpdateProductRequest(
                BusinessId: _ctx.Business.Id,
                ProductId: SelectedProduct.Id,
                Name: EditName,
                HsnSacCode: EditHsn,
                GstRatePercent: EditGstRate,
                PurchasePrice: EditPurchasePrice,
                SellingPrice: EditSellingPrice,
                WholesalePrice: EditSellingPrice,
                Mrp: EditMrp,
                MinimumStockLevel: EditMinStock,
                IsTaxInclusive: isTaxInclusive,
                ActorUserId: _currentUserId));
            Feedback = $"Updated '{updated.Name}' ({updated.Sku}).";
            _notify(Feedback);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Feedback = "Error: " + ex.Message;
        }
    }

    private async Task AdjustSelectedStockAsync()
    {
        if (SelectedProduct is null)
        {
            return;
        }

        try
        {
            using var scope = _services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IProductService>();
            // The sign of the delta picks the movement type, and zero counts as AdjustmentIn. The
            // delta itself is passed still signed, so -3 goes out as AdjustmentOut with -3.
            var movementType = AdjustDeltaQty >= 0 ? StockMovementType.AdjustmentIn : StockMovementType.AdjustmentOut;
            await service.AdjustStockAsync(
                _ctx.Business.Id,
                _ctx.DefaultBranch.Id,
                _ctx.DefaultWarehouse.Id,
                _ctx.CurrentFinancialYear.Id,
                SelectedProduct.Id,
                AdjustDeltaQty,
                movementType,
                AdjustReason,
                _currentUserId);
            // The custom format shows a sign and up to two decimals: 2.5 gives +2.5, -3 gives -3
            // and 0 gives 0.
            Feedback = $"Adjusted stock for '{SelectedProduct.Name}' by {AdjustDeltaQty:+0.##;-0.##;0}.";
            _notify(Feedback);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Feedback = "Error: " + ex.Message;
        }
    }
}
