namespace LannoLin.Application.Services;

public enum InvoicePaperSize
{
    /// <summary>
    /// Numeric values start at 1, so 0 is never a valid size.
    /// </summary>
    A4 = 1,
    A5 = 2,
    Legal = 3,
    Letter = 4,
    Thermal80mm = 5,
    Thermal58mm = 6,
}

/// <summary>
/// Invoice/bill presentation template. The six styles are layout variants over the SAME
/// underlying invoice data; they only change visual arrangement, never totals.
/// </summary>
public enum InvoiceTemplateStyle
{
    /// <summary>
    /// Values start at 1; only layout differs between styles, never the totals.
    /// </summary>
    ClassicBlue = 1,
    MinimalMono = 2,
    ModernTeal = 3,
    CompactRetail = 4,
    ElegantBorder = 5,
    BoldStripe = 6,
}
