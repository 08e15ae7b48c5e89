/*
 * Validates and saves each business's sales-tax locations, and lists them with the default first.
 * SaveAsync checks the name, state, ZIP and rates before it touches the database. It then loads
 * the existing row for that business or adds a new one, copies the trimmed fields, and reconciles
 * the default flag against the business's other locations. An audit entry is written in the same
 * SaveChangesAsync call. ZIP checks go through the engine, which is a new UsSalesTaxEngine when
 * none is injected.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Common;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

/// <summary>Request to create or update a sales-tax location.</summary>
public sealed record SaveJurisdictionRequest(
    Guid BusinessId,
    Guid? Id,                       // null = create
    string Name,
    string StateCode,
    string? County,
    string? City,
    string? ZipCode,
    decimal StateRatePercent,
    decimal CountyRatePercent,
    decimal CityRatePercent,
    decimal SpecialRatePercent,
    bool IsDefault,
    bool IsActive = true);

/// <summary>
/// The read/write side of sales tax: maintains the <see cref="SalesTaxJurisdiction"/> directory
/// of each business.
/// </summary>
public sealed class SalesTaxJurisdictionService : ISalesTaxJurisdictionService
{
    private readonly IEllaVanDbContext _db;
    private readonly ISalesTaxEngine _engine;

    public SalesTaxJurisdictionService(IEllaVanDbContext db, ISalesTaxEngine? engine = null)
    {
        _db = db;
        _engine = engine ?? new UsSalesTaxEngine();
    }

    /// <summary>
    /// Descending IsDefault puts the default (true) ahead of the rest, then name order breaks ties;
    /// with activeOnly false, inactive locations are returned too.
    /// </summary>
    public async Task<IReadOnlyList<SalesTaxJurisdiction>> ListAsync(Guid businessId, bool activeOnly = false, CancellationToken ct = default)
        => await _db.SalesTaxJurisdictions
            .Where(j => j.BusinessId == businessId && (!activeOnly || j.IsActive))
            .OrderByDescending(j => j.IsDefault)
            .ThenBy(j => j.Name)
            .ToListAsync(ct);

    public async Task<SalesTaxJurisdiction> SaveAsync(SaveJurisdictionRequest r, Guid? userId = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(r.Name))
        {
            throw new DomainException("STX_NAME_REQUIRED", "Enter a name for this tax location, e.g. \"Austin, TX\".");
        }

        if (UsStates.Find(r.StateCode) is null)
        {
            throw new DomainException("STX_INVALID_STATE", "Choose a valid US state.");
        }

        // A blank ZIP skips this check and is stored as null further down.
        if (!string.IsNullOrWhiteSpace(r.ZipCode) && !_engine.IsValidZip(r.ZipCode!))
        {
            throw new DomainException("STX_INVALID_ZIP", "ZIP code must be 5 digits (or ZIP+4).");
        }

        // Each component must be zero or more and their sum at most 25. For example, 6.25 + 2 + 0
        // + 0 = 8.25 passes, exactly 25 passes, and 20 + 6 = 26 is refused.
        decimal[] components = { r.StateRatePercent, r.CountyRatePercent, r.CityRatePercent, r.SpecialRatePercent };
        if (components.Any(x => x < 0) || components.Sum() > 25m)
        {
            throw new DomainException("STX_INVALID_RATE", "Sales tax rates must be between 0% and 25% in total.");
        }

        if (r.IsDefault && !r.IsActive)
        {
            throw new DomainException("STX_DEFAULT_INACTIVE", "The default tax location must be active.");
        }

        SalesTaxJurisdiction j;
        if (r.Id.HasValue)
        {
            // The business filter means an Id belonging to another business reports not found
            // instead of being edited.
            j = await _db.SalesTaxJurisdictions.FirstOrDefaultAsync(x => x.Id == r.Id.Value && x.BusinessId == r.BusinessId, ct)
                ?? throw new DomainException("STX_NOT_FOUND", "Tax location not found.");
            j.UpdatedAtUtc = DateTime.UtcNow;
        }
        else
        {
            // The new entity is tracked as soon as it is added, so the field assignments below are
            // saved with it.
            j = new SalesTaxJurisdiction { BusinessId = r.BusinessId };
            _db.SalesTaxJurisdictions.Add(j);
        }

        j.Name = r.Name.Trim();
        // The state is stored upper-cased whatever case the request used.
        j.StateCode = r.StateCode.Trim().ToUpperInvariant();
        j.County = string.IsNullOrWhiteSpace(r.County) ? null : r.County!.Trim();
        j.City = string.IsNullOrWhiteSpace(r.City) ? null : r.City!.Trim();
        j.ZipCode = string.IsNullOrWhiteSpace(r.ZipCode) ? null : r.ZipCode!.Trim();
        j.StateRatePercent = r.StateRatePercent;
        j.CountyRatePercent = r.CountyRatePercent;
        j.CityRatePercent = r.CityRatePercent;
        j.SpecialRatePercent = r.SpecialRatePercent;
        j.IsActive = r.IsActive;

        // Exactly one jurisdiction per business is the catch-all default — when this one is
        // claiming it, demote whatever held it before.
        j.IsDefault = r.IsDefault;
        if (r.IsDefault)
        {
            // Every other default is cleared here, inactive ones included, and the change is saved
            // in the same call as this row.
            var previous = await _db.SalesTaxJurisdictions
                .Where(x => x.BusinessId == r.BusinessId && x.Id != j.Id && x.IsDefault)
                .ToListAsync(ct);
            foreach (var p in previous) p.IsDefault = false;
        }
        else
        {
            // Refuse to leave the business with no default at all.
            var anyOtherDefault = await _db.SalesTaxJurisdictions
                .AnyAsync(x => x.BusinessId == r.BusinessId && x.Id != j.Id && x.IsDefault && x.IsActive, ct);
            if (!anyOtherDefault && j.IsActive)
            {
                j.IsDefault = true;
            }
        }

        // The audit entry is built after default reconciliation, so it records the final values.
        // The combined rate is formatted to at most three decimals, e.g. 8.25.
        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = r.BusinessId,
            UserId = userId,
            Action = "SalesTaxLocationSaved",
            EntityName = nameof(SalesTaxJurisdiction),
            EntityId = j.Id.ToString(),
            Details = $"{j.Name}: {j.CombinedRatePercent:0.###}% (state {j.StateRatePercent}, county {j.CountyRatePercent}, city {j.CityRatePercent}, special {j.SpecialRatePercent}).",
        });

        await _db.SaveChangesAsync(ct);
        return j;
    }
}
