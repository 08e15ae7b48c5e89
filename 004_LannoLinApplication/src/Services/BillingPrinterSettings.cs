namespace LannoLin.Application.Services;

/// <summary>
/// The printer settings for billing: paper size, printer name, and whether to print
/// automatically when an invoice is finalized.
/// </summary>
public sealed record BillingPrinterSettings(
    InvoicePaperSize PaperSize,
    string PrinterName,
    bool AutoPrintOnFinalize);
