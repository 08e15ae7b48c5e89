/*
 * Keeps one business's identity, address, contact, tax registration, currency, document prefix and
 * counter, and stock alert settings as plain settable properties, with no validation or behaviour
 * of its own.
 */
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;

namespace LannoLin.Domain.Entities;

/// <summary>
/// The tenant: every business-scoped row points here. Numbering starts at 1 and precision at 2 because setup does not set them.
/// </summary>
public sealed class Business : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string LegalName { get; set; } = string.Empty;
    /// <summary>
    /// Has no initializer, so a new Business starts at this enum's zero value; TaxRegime behaves
    /// the same way.
    /// </summary>
    public BusinessType BusinessType { get; set; }
    public string Category { get; set; } = string.Empty;
    public string OwnerName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
    public string District { get; set; } = string.Empty;
    public string PinCode { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool IsGstRegistered { get; set; }
    /// <summary>
    /// Gstin, Pan and TaxRegistrationNumber may be null, while the other text fields start as empty
    /// strings.
    /// </summary>
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public TaxRegime TaxRegime { get; set; }
    public string Country { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = string.Empty;
    public int CurrencyPrecision { get; set; } = 2;
    public string? TaxRegistrationNumber { get; set; }
    public string InvoicePrefix { get; set; } = "INV";
    public string PurchasePrefix { get; set; } = "PUR";
    public int NextInvoiceNumber { get; set; } = 1;
    public int NextPurchaseNumber { get; set; } = 1;
    public bool AllowNegativeStock { get; set; }
    /// <summary>
    /// Defaults to 30; nothing here limits the range, so zero or negative values are stored as
    /// given.
    /// </summary>
    public int NearExpiryAlertDays { get; set; } = 30;
    public bool IsActive { get; set; } = true;
}
