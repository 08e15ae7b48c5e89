/*
 * Holds one cart line and keeps its LineTotal current. Each setter for Quantity, UnitPrice and
 * DiscountPercent stores the value and then always calls Recalc, even when the value is unchanged.
 * Recalc then raises OnChanged so the owner can update its totals.
 */
namespace LannoLin.Desktop.ViewModels;

public sealed class CartItemViewModel : BaseViewModel
{
    public Guid ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public Guid UnitId { get; init; }
    public string UnitCode { get; init; } = "PCS";

    public decimal GstRatePercent { get; init; } = 0m;
    public bool IsTaxInclusive { get; init; }
    public bool IsGstApplicable { get; init; }
    public bool IsSalesTaxable { get; init; } = true;

    private decimal _quantity = 1m;
    public decimal Quantity
    {
        get => _quantity;
        set { SetProperty(ref _quantity, value); Recalc(); }
    }

    private decimal _unitPrice;
    public decimal UnitPrice
    {
        get => _unitPrice;
        set { SetProperty(ref _unitPrice, value); Recalc(); }
    }

    private decimal _discountPercent;
    public decimal DiscountPercent
    {
        get => _discountPercent;
        set { SetProperty(ref _discountPercent, value); Recalc(); }
    }

    private decimal _lineTotal;
    public decimal LineTotal
    {
        get => _lineTotal;
        private set => SetProperty(ref _lineTotal, value);
    }

    public Action? OnChanged { get; set; }

    /// <summary>
    /// Only the three setters call this. Changing the init-only tax fields does not, so LineTotal
    /// reflects the tax fields as they stood at the last Recalc call.
    /// </summary>
    public void Recalc()
    {
        var gross = Quantity * UnitPrice;
        // Example: 2 × 100 with a 10% discount gives gross 200 and afterDisc 180.
        var afterDisc = gross - (gross * DiscountPercent / 100m);
        if (!IsGstApplicable || GstRatePercent == 0m)
        {
            LineTotal = Math.Round(afterDisc, 2);
        }
        else
        {
            // Continuing the example: at 18% GST exclusive, 180 × 1.18 = 212.40; inclusive keeps
            // 180.00, because the tax is already inside the price.
            LineTotal = IsTaxInclusive ? Math.Round(afterDisc, 2) : Math.Round(afterDisc * (1m + GstRatePercent / 100m), 2);
        }
        OnChanged?.Invoke();
    }
}
