/*
 * Runs first-time onboarding: it validates a setup request, then creates an active business inside
 * one database transaction. That business gets a default branch, warehouse, financial year, units,
 * tax rates, a walk-in customer, system roles and an owner login, plus a default sales-tax
 * jurisdiction under the US regime. After these rows are saved, the accounting engine seeds the
 * chart of accounts, an audit entry is written, and permissions are seeded before the commit.
 * IsSetupCompletedAsync and GetActiveBusinessContextAsync read the active business back; the
 * latter joins it with its default branch, default warehouse and current financial year.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Common;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

public sealed class BusinessSetupService : IBusinessSetupService
{
    private readonly IEllaVanDbContext _db;
    private readonly IAccountingEngine _accounting;
    private readonly IGstEngine _gst;
    private readonly IAuthService _auth;

    public BusinessSetupService(IEllaVanDbContext db, IAccountingEngine accounting, IGstEngine gst, IAuthService auth)
    {
        _db = db; _accounting = accounting; _gst = gst; _auth = auth;
    }

    /// <summary>
    /// Setup counts as done as soon as any business row has IsActive set, and
    /// CompleteInitialSetupAsync is what creates that row.
    /// </summary>
    public Task<bool> IsSetupCompletedAsync(CancellationToken ct = default)
        => _db.Businesses.AnyAsync(b => b.IsActive, ct);

    /// <summary>
    /// All validation runs before the transaction opens, so a rejected request writes nothing. The
    /// returned context holds the entities built here, not a fresh read from the database.
    /// </summary>
    public async Task<ActiveBusinessContext> CompleteInitialSetupAsync(InitialSetupRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.BusinessName))
            throw new DomainException("SETUP_NAME_REQUIRED", "Business name is required.");

        // Protect the admin account: require a reasonably strong password (8+ chars, letters + digits).
        var pwd = request.AdminPassword ?? string.Empty;
        // For example "password1" passes, while "passwords" (no digit) or "pass123" (seven
        // characters) throws. A null password is treated as empty and fails on length, so
        // HashPassword further down never receives null from this path.
        if (pwd.Length < 8 || !pwd.Any(char.IsLetter) || !pwd.Any(char.IsDigit))
            throw new DomainException("SETUP_WEAK_PASSWORD", "Choose an admin password of at least 8 characters with letters and numbers.");

        // The tax identifier depends on the country regime: GST/GSTIN for India, Sales Tax/EIN for the US.
        var isUs = request.TaxRegime == TaxRegime.UsSalesTax;
        // US requests are checked for state, ZIP, optional EIN and location rates. Any other
        // regime only has its GSTIN checked, and only when IsGstRegistered is set.
        if (isUs)
        {
            var us = new Engines.UsSalesTaxEngine();
            if (UsStates.Find(request.StateCode) is null)
                throw new DomainException("SETUP_INVALID_STATE", "Please choose your US state.");
            if (!us.IsValidZip(request.PinCode))
                throw new DomainException("SETUP_INVALID_ZIP", "Please enter a valid 5-digit ZIP code.");
            if (!string.IsNullOrWhiteSpace(request.TaxRegistrationNumber) && !us.IsValidEin(request.TaxRegistrationNumber))
                throw new DomainException("SETUP_INVALID_EIN", "EIN must be 9 digits (e.g. 12-3456789). Leave it empty if you don't have one yet.");
            var locRates = request.UsTaxLocation;
            // Each rate must be non-negative and their sum at most 25, so 6 + 1.5 + 1 + 0.5 = 9
            // passes while 20 + 6 = 26 fails. A null UsTaxLocation skips this check and is
            // replaced by state defaults further down.
            if (locRates != null && (locRates.StateRatePercent < 0 || locRates.CountyRatePercent < 0 || locRates.CityRatePercent < 0 || locRates.SpecialRatePercent < 0
                || locRates.StateRatePercent + locRates.CountyRatePercent + locRates.CityRatePercent + locRates.SpecialRatePercent > 25))
                throw new DomainException("SETUP_INVALID_TAX_RATE", "Sales tax rates must be between 0% and 25% in total.");
        }
        else if (request.IsGstRegistered && !_gst.IsValidGstin(request.Gstin))
        {
            throw new DomainException("SETUP_INVALID_GSTIN", "Please enter a valid 15-character GSTIN.");
        }

        // Everything from here until CommitAsync belongs to this one transaction, so an exception
        // at any later step leaves the commit unreached.
        await using var tx = await _db.BeginTransactionAsync(ct);

        // Identifiers for the other regime are cleared: GST registration, GSTIN and PAN are kept
        // only outside the US, and the EIN only for the US. Country and currency come from
        // TaxRegime, and a blank invoice prefix becomes "INV".
        var business = new Business
        {
            Name = request.BusinessName.Trim(),
            LegalName = string.IsNullOrWhiteSpace(request.LegalName) ? request.BusinessName.Trim() : request.LegalName.Trim(),
            BusinessType = request.BusinessType,
            Category = request.Category.Trim(),
            OwnerName = request.OwnerName.Trim(),
            Address = request.Address.Trim(),
            StateName = request.StateName.Trim(),
            StateCode = request.StateCode.Trim(),
            District = request.District.Trim(),
            PinCode = request.PinCode.Trim(),
            Mobile = request.Mobile.Trim(),
            Email = request.Email.Trim(),
            IsGstRegistered = !isUs && request.IsGstRegistered,
            Gstin = (!isUs && request.IsGstRegistered) ? request.Gstin?.Trim().ToUpperInvariant() : null,
            Pan = isUs ? null : request.Pan?.Trim().ToUpperInvariant(),
            TaxRegime = request.TaxRegime,
            Country = Common.RegionDefaults.CountryName(request.TaxRegime),
            CurrencyCode = Common.RegionDefaults.CurrencyCode(request.TaxRegime),
            CurrencySymbol = Common.RegionDefaults.CurrencySymbol(request.TaxRegime),
            TaxRegistrationNumber = isUs && !string.IsNullOrWhiteSpace(request.TaxRegistrationNumber) ? request.TaxRegistrationNumber.Trim() : null,
            InvoicePrefix = string.IsNullOrWhiteSpace(request.InvoicePrefix) ? "INV" : request.InvoicePrefix.Trim().ToUpperInvariant(),
            IsActive = true
        };
        _db.Businesses.Add(business);

        // The branch and warehouse are flagged IsDefault because GetActiveBusinessContextAsync
        // finds them by that flag.
        var branch = new Branch
        {
            BusinessId = business.Id,
            Name = "Main Branch",
            Code = "MAIN",
            Address = business.Address,
            StateCode = business.StateCode,
            IsDefault = true,
            IsActive = true
        };
        _db.Branches.Add(branch);

        var warehouse = new Warehouse
        {
            BusinessId = business.Id,
            BranchId = branch.Id,
            Name = "Main Store / Warehouse",
            Code = "WH01",
            IsDefault = true,
            IsActive = true
        };
        _db.Warehouses.Add(warehouse);

        // The name uses a single year when start and end share one, so 2024 to 2024 gives
        // "FY2024", and a two-part label otherwise, so 2024 to 2025 gives "2024-25".
        // GetActiveBusinessContextAsync searches for the IsCurrent flag set here.
        var financialYear = new FinancialYear
        {
            BusinessId = business.Id,
            Name = request.FinancialYearStart.Year == request.FinancialYearEnd.Year
                ? $"FY{request.FinancialYearStart:yyyy}"
                : $"{request.FinancialYearStart:yyyy}-{request.FinancialYearEnd:yy}",
            StartDate = request.FinancialYearStart,
            EndDate = request.FinancialYearEnd,
            IsCurrent = true,
            IsClosed = false
        };
        _db.FinancialYears.Add(financialYear);

        // US: seed the business location's combined rates as a default sales tax jurisdiction.
        if (isUs)
        {
            // The state code was already checked against UsStates during validation, so Find
            // yields a value here.
            var usH = UsStates.Find(request.StateCode)!;
            // Without supplied rates, the location is built from the district, the state code and
            // the state's default rate, with the remaining three rates at zero.
            var locRates = request.UsTaxLocation
                ?? new UsTaxLocationInput((request.District + " " + usH.Value.Code).Trim(), null, request.District, usH.Value.DefaultRatePercent, 0m, 0m, 0m);
            _db.SalesTaxJurisdictions.Add(new SalesTaxJurisdiction
            {
                BusinessId = business.Id,
                Name = string.IsNullOrWhiteSpace(locRates.Name) ? usH.Value.Name : locRates.Name!.Trim(),
                StateCode = usH.Value.Code,
                County = string.IsNullOrWhiteSpace(locRates.County) ? null : locRates.County!.Trim(),
                City = string.IsNullOrWhiteSpace(locRates.City) ? null : locRates.City!.Trim(),
                ZipCode = request.PinCode.Trim(),
                StateRatePercent = locRates.StateRatePercent,
                CountyRatePercent = locRates.CountyRatePercent,
                CityRatePercent = locRates.CityRatePercent,
                SpecialRatePercent = locRates.SpecialRatePercent,
                IsDefault = true,
                IsActive = true
            });
            // Common US retail units.
            foreach (var (uomCode, uomName, uomDecimals) in new[]
            {
                ("EA", "Each", 0), ("DOZ", "Dozen", 0), ("LB", "Pounds", 3),
                ("OZ", "Ounces", 2), ("GAL", "Gallons", 3), ("FT", "Feet", 2)
            })
            {
                _db.UnitsOfMeasure.Add(new UnitOfMeasure { BusinessId = business.Id, Code = uomCode, Name = uomName, DecimalPlaces = uomDecimals });
            }
        }

        // These six units and the five tax rates below are added for every business, whatever its
        // regime.
        _db.UnitsOfMeasure.AddRange(
            new UnitOfMeasure { BusinessId = business.Id, Code = "PCS", Name = "Pieces", DecimalPlaces = 0 },
            new UnitOfMeasure { BusinessId = business.Id, Code = "BOX", Name = "Box", DecimalPlaces = 0 },
            new UnitOfMeasure { BusinessId = business.Id, Code = "KG", Name = "Kilograms", DecimalPlaces = 3 },
            new UnitOfMeasure { BusinessId = business.Id, Code = "LTR", Name = "Litres", DecimalPlaces = 3 },
            new UnitOfMeasure { BusinessId = business.Id, Code = "MTR", Name = "Metres", DecimalPlaces = 2 },
            new UnitOfMeasure { BusinessId = business.Id, Code = "DOZ", Name = "Dozen", DecimalPlaces = 0 });

        _db.TaxRates.AddRange(
            new TaxRate { BusinessId = business.Id, Name = "Exempt / 0%", RatePercent = 0 },
            new TaxRate { BusinessId = business.Id, Name = "GST 5%", RatePercent = 5 },
            new TaxRate { BusinessId = business.Id, Name = "GST 12%", RatePercent = 12 },
            new TaxRate { BusinessId = business.Id, Name = "GST 18%", RatePercent = 18 },
            new TaxRate { BusinessId = business.Id, Name = "GST 28%", RatePercent = 28 });

        // Each new business gets one walk-in customer carrying a placeholder mobile number and the
        // business's own state.
        _db.Customers.Add(new Customer
        {
            BusinessId = business.Id,
            Name = "Walk-in Customer",
            Mobile = "0000000000",
            StateName = business.StateName,
            StateCode = business.StateCode,
            IsWalkIn = true,
            IsActive = true
        });

        // The owner role is held in its own variable so the admin user can take its Id. All eight
        // roles are marked as system roles.
        var ownerRole = new Role { Name = "Owner", Description = "Full business access", IsSystemRole = true };
        var roles = new[]
        {
            ownerRole,
            new Role { Name = "Administrator", Description = "System and user administration", IsSystemRole = true },
            new Role { Name = "Manager", Description = "Operations and approvals", IsSystemRole = true },
            new Role { Name = "Accountant", Description = "Accounting, GST, and financial reports", IsSystemRole = true },
            new Role { Name = "Cashier", Description = "POS and billing", IsSystemRole = true },
            new Role { Name = "Purchase Operator", Description = "Purchases and supplier management", IsSystemRole = true },
            new Role { Name = "Inventory Operator", Description = "Stock, batches, and warehouses", IsSystemRole = true },
            new Role { Name = "Auditor", Description = "Read-only audit and financial inspection", IsSystemRole = true }
        };
        _db.Roles.AddRange(roles);

        // Only the hash and salt are stored on the user. A blank username becomes "admin"; any
        // other is trimmed and lower-cased.
        var (hash, salt) = _auth.HashPassword(request.AdminPassword);
        _db.Users.Add(new User
        {
            BusinessId = business.Id,
            Username = string.IsNullOrWhiteSpace(request.AdminUsername) ? "admin" : request.AdminUsername.Trim().ToLowerInvariant(),
            FullName = request.OwnerName.Trim(),
            Email = request.Email.Trim(),
            Mobile = request.Mobile.Trim(),
            PasswordHash = hash,
            PasswordSalt = salt,
            RoleId = ownerRole.Id,
            IsActive = true
        });

        // License state carries no business id here, so a trial is created only when the table is
        // empty, and a later setup reuses the existing row. Expiry and offline grace are both 30
        // days, and the device is recorded by machine name.
        if (!await _db.LicenseStates.AnyAsync(ct))
        {
            _db.LicenseStates.Add(new LicenseState
            {
                PlanName = "LannoLin Trial (30 Days)",
                Status = LicenseStatus.Trial,
                IssuedAtUtc = DateTime.UtcNow,
                ExpiresAtUtc = DateTime.UtcNow.AddDays(30),
                LastVerifiedUtc = DateTime.UtcNow,
                OfflineGraceDays = 30,
                DeviceFingerprint = Environment.MachineName
            });
        }

        // The business and its seeded rows are saved inside the open transaction before the
        // accounting engine seeds the chart of accounts for this business id.
        await _db.SaveChangesAsync(ct);
        await _accounting.SeedDefaultChartOfAccountsAsync(business.Id, ct);

        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = business.Id,
            Username = request.AdminUsername,
            Action = "BusinessInitialized",
            EntityName = nameof(Business),
            EntityId = business.Id.ToString(),
            Details = $"Initialized business '{business.Name}' ({business.BusinessType})."
        });
        // This second save writes the audit entry that was added after the chart of accounts was
        // seeded.
        await _db.SaveChangesAsync(ct);
        // The owner's role is linked to every permission in the same run, so the first sign-in
        // already sees the menu.
        await new AuthorizationService(_db, _auth).SeedPermissionsAsync(ct);
        await tx.CommitAsync(ct);

        return new ActiveBusinessContext(business, branch, warehouse, financialYear);
    }

    /// <summary>
    /// Returns null when no business is active. Otherwise FirstAsync throws if the default branch,
    /// default warehouse or current financial year is missing. The query has no ordering, so when
    /// several businesses are active, which one comes back is not fixed.
    /// </summary>
    public async Task<ActiveBusinessContext?> GetActiveBusinessContextAsync(CancellationToken ct = default)
    {
        var business = await _db.Businesses.FirstOrDefaultAsync(b => b.IsActive, ct);
        if (business is null) return null;

        var branch = await _db.Branches.FirstAsync(b => b.BusinessId == business.Id && b.IsDefault, ct);
        var warehouse = await _db.Warehouses.FirstAsync(w => w.BusinessId == business.Id && w.IsDefault, ct);
        var financialYear = await _db.FinancialYears.FirstAsync(f => f.BusinessId == business.Id && f.IsCurrent, ct);
        return new ActiveBusinessContext(business, branch, warehouse, financialYear);
    }
}
