using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

/// <summary>
/// US per-jurisdiction sales-tax rate store. Schema/service layer only — no
/// rate-entry UI lives here.
/// </summary>
public interface ISalesTaxJurisdictionService
{
    /// <summary>All jurisdictions for a business. <paramref name="activeOnly"/>
    /// filters to IsActive = true.</summary>
    Task<IReadOnlyList<SalesTaxJurisdiction>> ListAsync(Guid businessId, bool activeOnly = false, CancellationToken ct = default);

    /// <summary>Creates or updates a jurisdiction.</summary>
    Task<SalesTaxJurisdiction> SaveAsync(SaveJurisdictionRequest request, Guid? userId = null, CancellationToken ct = default);
}
