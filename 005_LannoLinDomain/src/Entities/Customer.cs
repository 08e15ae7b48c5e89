/*
 * Holds a customer's contact details, tax identity, address, credit settings and a balance; it has
 * no logic, so any limits or balance updates are applied by the code that changes it.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class Customer : BusinessScopedEntity
{
    public string Name { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string? Gstin { get; set; }
    public string BillingAddress { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
    /// <summary>
    /// Nothing here compares CurrentBalance with CreditLimit, and both default to zero.
    /// </summary>
    public decimal CreditLimit { get; set; }
    /// <summary>
    /// Positive when the customer owes the business.
    /// </summary>
    public decimal CurrentBalance { get; set; }
    public bool IsSalesTaxExempt { get; set; }
    public string? TaxExemptionCertificate { get; set; }
    public bool IsWalkIn { get; set; }
    public bool IsActive { get; set; } = true;
}
