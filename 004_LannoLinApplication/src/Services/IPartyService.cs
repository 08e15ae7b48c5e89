/*
 * Declares lookup, creation and update of customers and suppliers, each scoped to a business id,
 * with an optional query for filtering lists.
 */
using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

public interface IPartyService
{
    Task<IReadOnlyList<Customer>> GetCustomersAsync(Guid businessId, string? query = null, CancellationToken ct = default);
    /// <summary>
    /// The cancellation token comes before the two tax-exemption parameters, so callers setting
    /// those must name them. Credit limit defaults to zero.
    /// </summary>
    Task<Customer> CreateCustomerAsync(Guid businessId, string name, string? mobile, string? gstin, string? address, string? stateName, string? stateCode, decimal creditLimit = 0m, CancellationToken ct = default, bool isSalesTaxExempt = false, string? taxExemptionCertificate = null);
    /// <summary>
    /// Takes no state name, state code or credit limit, so this interface sets those only at
    /// creation.
    /// </summary>
    Task<Customer> UpdateCustomerAsync(Guid businessId, Guid customerId, string name, string? mobile, string? gstin, string? address, bool isSalesTaxExempt = false, string? taxExemptionCertificate = null, CancellationToken ct = default);

    /// <summary>
    /// Updates supplier contact/address details only. Supplier has no tax-exemption fields.
    /// </summary>
    Task<Supplier> UpdateSupplierAsync(Guid businessId, Guid supplierId, string name, string? mobile, string? gstin, string? address, CancellationToken ct = default);

    Task<IReadOnlyList<Supplier>> GetSuppliersAsync(Guid businessId, string? query = null, CancellationToken ct = default);
    /// <summary>
    /// Suppliers take state name and code but no credit limit or exemption fields.
    /// </summary>
    Task<Supplier> CreateSupplierAsync(Guid businessId, string name, string? mobile, string? gstin, string? address, string? stateName, string? stateCode, CancellationToken ct = default);
}
