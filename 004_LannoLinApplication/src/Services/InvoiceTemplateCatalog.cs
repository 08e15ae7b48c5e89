/*
 * Maps each invoice template style to what a template picker shows: a display name, a one-line
 * description and a default accent colour as a #RRGGBB hex string. The three lookups are
 * independent switches with no shared state.
 */
namespace LannoLin.Application.Services;

/// <summary>
/// Display names, a one-line description and a default accent colour for each <see cref="InvoiceTemplateStyle"/>.
/// </summary>
public static class InvoiceTemplateCatalog
{
    /// <summary>
    /// An enum value with no arm here falls back to the enum member's own name, so a new style
    /// still shows readable text.
    /// </summary>
    public static string DisplayName(InvoiceTemplateStyle s) => s switch
    {
        InvoiceTemplateStyle.ClassicBlue   => "Classic",
        InvoiceTemplateStyle.MinimalMono   => "Minimal (black & white)",
        InvoiceTemplateStyle.ModernTeal    => "Modern banner",
        InvoiceTemplateStyle.CompactRetail => "Compact retail",
        InvoiceTemplateStyle.ElegantBorder => "Elegant letterhead",
        InvoiceTemplateStyle.BoldStripe    => "Bold stripe",
        _ => s.ToString()
    };

    /// <summary>
    /// A style with no arm here gets an empty description rather than an exception.
    /// </summary>
    public static string Description(InvoiceTemplateStyle s) => s switch
    {
        InvoiceTemplateStyle.ClassicBlue =>
            "Business details on the left, invoice box on the right, coloured item table. Suits most shops.",
        InvoiceTemplateStyle.MinimalMono =>
            "Clean black-and-white design that saves printer ink.",
        InvoiceTemplateStyle.ModernTeal =>
            "Full-width colour banner with your logo and name in white.",
        InvoiceTemplateStyle.CompactRetail =>
            "Small text and tight spacing — fits many items on A5 or half pages.",
        InvoiceTemplateStyle.ElegantBorder =>
            "Framed page with a centred letterhead — for wholesalers and services.",
        InvoiceTemplateStyle.BoldStripe =>
            "Bold title, colour stripe and striped rows — easy to read at a glance.",
        _ => string.Empty
    };

    /// <summary>
    /// ClassicBlue has no arm of its own and takes the fallback, so it and CompactRetail return the
    /// same accent string.
    /// </summary>
    public static string DefaultAccent(InvoiceTemplateStyle s) => s switch
    {
        InvoiceTemplateStyle.MinimalMono => "#111827",
        InvoiceTemplateStyle.ModernTeal => "#0F766E",
        InvoiceTemplateStyle.CompactRetail => "#1D4ED8",
        InvoiceTemplateStyle.ElegantBorder => "#7C2D12",
        InvoiceTemplateStyle.BoldStripe => "#B91C1C",
        _ => "#1D4ED8"
    };
}
