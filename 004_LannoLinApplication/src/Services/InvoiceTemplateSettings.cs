using System.Text.Json;

namespace LannoLin.Application.Services;

/// <summary>
/// User-configurable invoice template options shown in Settings and applied
/// when rendering the printable invoice.
/// </summary>
public sealed record InvoiceTemplateSettings(
    InvoiceTemplateStyle Style,
    string AccentHex,
    string HeaderTitle,
    string FooterTerms,
    bool ShowHsnColumn,
    bool ShowCustomerAddress,
    bool ShowSignatureLine)
{
    // ------------------------------------------------------------------
    // New / optional properties. They carry record defaults so existing
    // code that constructs InvoiceTemplateSettings by position still
    // compiles unchanged.
    // ------------------------------------------------------------------

    /// <summary>Business logo image file path shown at the top of the printed invoice.</summary>
    public string? LogoPath { get; init; } = null;

    /// <summary>Authorised stamp image file path.</summary>
    public string? StampPath { get; init; } = null;

    /// <summary>Signatory signature image file path.</summary>
    public string? SignaturePath { get; init; } = null;

    /// <summary>Whether to render the logo image.</summary>
    public bool ShowLogo { get; init; } = true;

    /// <summary>Whether to render the stamp image.</summary>
    public bool ShowStamp { get; init; } = true;

    /// <summary>Whether to render the signature image.</summary>
    public bool ShowSignatureImage { get; init; } = true;

    /// <summary>The signatory's name.</summary>
    public string SignatoryName { get; init; } = string.Empty;

    /// <summary>The signatory's title.</summary>
    public string SignatoryTitle { get; init; } = "Authorised Signatory";

    /// <summary>Render the invoice total as words.</summary>
    public bool ShowAmountInWords { get; init; } = true;

    /// <summary>Whether the bank-details block is shown on the invoice.</summary>
    public bool ShowBankDetails { get; init; }

    /// <summary>Free-form bank details text.</summary>
    public string BankDetails { get; init; } = string.Empty;

    /// <summary>Alternate-shaded rows on the invoice body.</summary>
    public bool ZebraRows { get; init; } = true;

    /// <summary>Whether to show a per-line discount column.</summary>
    public bool ShowItemDiscount { get; init; } = true;

    /// <summary>Font-size adjustment applied to the invoice text.</summary>
    public int FontSizeAdjust { get; init; } = 0;

    /// <summary>Default classic styling: blue accent, standard column set, thank-you terms line.</summary>
    public static InvoiceTemplateSettings Default => new(
        Style: InvoiceTemplateStyle.ClassicBlue,
        AccentHex: "#1D4ED8",
        HeaderTitle: string.Empty,
        FooterTerms: "Thank you for your business!",
        ShowHsnColumn: true,
        ShowCustomerAddress: true,
        ShowSignatureLine: true);
}
