using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

/// <summary>
/// The tenant context every operational screen renders against: which business, which
/// branch and warehouse are the defaults for new documents, and which financial year is
/// open.
/// </summary>
public sealed record ActiveBusinessContext(
    Business Business,
    Branch? DefaultBranch,
    Warehouse? DefaultWarehouse,
    FinancialYear? CurrentFinancialYear);
