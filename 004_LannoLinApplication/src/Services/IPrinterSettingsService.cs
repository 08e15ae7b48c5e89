/*
 * Declares paired get and save calls for printer settings and invoice template settings, each
 * stored and looked up per business.
 */
namespace LannoLin.Application.Services;

/// <summary>
/// Reads/writes printer and invoice-template settings, stored per business.
/// </summary>
public interface IPrinterSettingsService
{
    Task<BillingPrinterSettings> GetSettingsAsync(Guid businessId, CancellationToken ct = default);
    Task SaveSettingsAsync(Guid businessId, BillingPrinterSettings settings, CancellationToken ct = default);

    /// <summary>
    /// Template settings are read and saved separately from printer settings.
    /// </summary>
    Task<InvoiceTemplateSettings> GetTemplateSettingsAsync(Guid businessId, CancellationToken ct = default);
    Task SaveTemplateSettingsAsync(Guid businessId, InvoiceTemplateSettings template, CancellationToken ct = default);
}
