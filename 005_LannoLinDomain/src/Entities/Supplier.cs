/*
 * A supplier's contact details, tax identity, address and balance owed, with an active flag;
 * unlike Customer, it has no credit limit or tax exemption fields.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class Supplier : BusinessScopedEntity
{
    public string Name { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string? Gstin { get; set; }
    public string Address { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
    /// <summary>
    /// Positive when the business owes the supplier.
    /// </summary>
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; } = true;
}
