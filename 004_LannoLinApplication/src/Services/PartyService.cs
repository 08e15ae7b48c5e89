/*
 * Lists, creates and edits customers and suppliers for one business through the EF Core context,
 * scoping every query by business id. Search trims and lower-cases the query and matches it
 * against name, mobile and GSTIN, and list results leave out inactive rows. Create and edit reject
 * a blank name, trim text, store GSTIN upper-cased or null, and save at once. Each edit also adds
 * an audit row holding the previous values, which is saved in the same SaveChangesAsync call as
 * the change.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

public sealed class PartyService : IPartyService
{
    private readonly IEllaVanDbContext _db;

    public PartyService(IEllaVanDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<Customer>> GetCustomersAsync(Guid businessId, string? query = null, CancellationToken ct = default)
    {
        // Only active rows of this business are considered; with a blank or null query, all of
        // them are returned.
        var q = _db.Customers.Where(c => c.BusinessId == businessId && c.IsActive);

        if (!string.IsNullOrWhiteSpace(query))
        {
            // Lower-casing both sides makes name and GSTIN matching case-insensitive, while mobile
            // is compared as typed; for example " 98765 " becomes "98765" and matches any mobile
            // containing those digits.
            var term = query.Trim().ToLower();
            q = q.Where(c => c.Name.ToLower().Contains(term)
                         || c.Mobile.Contains(term)
                         || (c.Gstin != null && c.Gstin.ToLower().Contains(term)));
        }

        // True sorts above false in descending order, and names are alphabetical within the
        // walk-in group and within the rest.
        return await q.OrderByDescending(c => c.IsWalkIn)   // walk-in customer pinned at the top
                      .ThenBy(c => c.Name)
                      .ToListAsync(ct);
    }

    public async Task<Customer> CreateCustomerAsync(Guid businessId, string name, string mobile, string? gstin,
        string address, string stateName, string stateCode, decimal creditLimit = 0,
        CancellationToken ct = default, bool isSalesTaxExempt = false, string? taxExemptionCertificate = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("CUST_NAME_REQUIRED", "Customer name is required.");

        // A blank GSTIN is stored as null rather than an empty string, which is what the Gstin !=
        // null check in search relies on. The exemption certificate is kept only when the customer
        // is marked exempt, so a certificate passed with isSalesTaxExempt false is dropped.
        var c = new Customer
        {
            BusinessId = businessId,
            Name = name.Trim(),
            Mobile = mobile.Trim(),
            Gstin = string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim().ToUpperInvariant(),
            BillingAddress = address.Trim(),
            StateName = stateName.Trim(),
            StateCode = stateCode.Trim(),
            CreditLimit = creditLimit,
            IsSalesTaxExempt = isSalesTaxExempt,
            TaxExemptionCertificate = isSalesTaxExempt && !string.IsNullOrWhiteSpace(taxExemptionCertificate)
                ? taxExemptionCertificate.Trim() : null,
            IsActive = true
        };
        _db.Customers.Add(c);
        await _db.SaveChangesAsync(ct);
        return c;
    }

    public async Task<IReadOnlyList<Supplier>> GetSuppliersAsync(Guid businessId, string? query = null, CancellationToken ct = default)
    {
        var q = _db.Suppliers.Where(s => s.BusinessId == businessId && s.IsActive);

        if (!string.IsNullOrWhiteSpace(query))
        {
            var term = query.Trim().ToLower();
            q = q.Where(s => s.Name.ToLower().Contains(term)
                         || s.Mobile.Contains(term)
                         || (s.Gstin != null && s.Gstin.ToLower().Contains(term)));
        }

        // Unlike customers, suppliers have no walk-in pinning and are sorted by name only.
        return await q.OrderBy(s => s.Name).ToListAsync(ct);
    }

    public async Task<Supplier> CreateSupplierAsync(Guid businessId, string name, string mobile, string? gstin,
        string address, string stateName, string stateCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("SUP_NAME_REQUIRED", "Supplier name is required.");

        var s = new Supplier
        {
            BusinessId = businessId,
            Name = name.Trim(),
            Mobile = mobile.Trim(),
            Gstin = string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim().ToUpperInvariant(),
            Address = address.Trim(),
            StateName = stateName.Trim(),
            StateCode = stateCode.Trim(),
            IsActive = true
        };
        _db.Suppliers.Add(s);
        await _db.SaveChangesAsync(ct);
        return s;
    }


    // ---------------------------------------------------------------------
    //  Edit
    // ---------------------------------------------------------------------

    public async Task<Customer> UpdateCustomerAsync(Guid businessId, Guid customerId, string name, string mobile,
        string? gstin, string address, bool isSalesTaxExempt = false, string? taxExemptionCertificate = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("CUST_NAME_REQUIRED", "Customer name is required.");

        // Matching on both id and business id means a customer belonging to another business
        // reports CUST_NOT_FOUND instead of being edited; the walk-in customer is then refused
        // before any field changes.
        var c = await _db.Customers.FirstOrDefaultAsync(x => x.Id == customerId && x.BusinessId == businessId, ct)
                ?? throw new DomainException("CUST_NOT_FOUND", "Customer not found.");
        if (c.IsWalkIn) throw new DomainException("CUST_WALKIN", "The walk-in customer cannot be edited.");

        // snapshot the old values into an audit row
        var before = $"{c.Name}|{c.Mobile}|{c.Gstin}|{c.BillingAddress}|{c.IsSalesTaxExempt}";

        // The snapshot above must be built before these assignments, or it would record the new
        // values. An edit leaves state name, state code and credit limit as they were.
        c.Name = name.Trim();
        c.Mobile = (mobile ?? string.Empty).Trim();
        c.Gstin = string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim().ToUpperInvariant();
        c.BillingAddress = (address ?? string.Empty).Trim();
        c.IsSalesTaxExempt = isSalesTaxExempt;
        c.TaxExemptionCertificate = isSalesTaxExempt && !string.IsNullOrWhiteSpace(taxExemptionCertificate)
            ? taxExemptionCertificate.Trim() : null;
        c.UpdatedAtUtc = DateTime.UtcNow;

        // Details reads like "Before: Shop A|9876543210||Main Road|False", with an empty slot for
        // a null GSTIN. The next SaveChangesAsync commits this row together with the edited
        // customer.
        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = businessId, Action = "CustomerEdited",
            EntityName = nameof(Customer), EntityId = c.Id.ToString(),
            Details = "Before: " + before
        });
        await _db.SaveChangesAsync(ct);
        return c;
    }

    public async Task<Supplier> UpdateSupplierAsync(Guid businessId, Guid supplierId, string name, string mobile,
        string? gstin, string address, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("SUP_NAME_REQUIRED", "Supplier name is required.");

        // This uses the same business scoping as customers, but suppliers have no walk-in guard.
        var s = await _db.Suppliers.FirstOrDefaultAsync(x => x.Id == supplierId && x.BusinessId == businessId, ct)
                ?? throw new DomainException("SUP_NOT_FOUND", "Supplier not found.");

        // The supplier snapshot has four fields and no tax-exemption flag.
        var before = $"{s.Name}|{s.Mobile}|{s.Gstin}|{s.Address}";
        s.Name = name.Trim();
        s.Mobile = (mobile ?? string.Empty).Trim();
        s.Gstin = string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim().ToUpperInvariant();
        s.Address = (address ?? string.Empty).Trim();
        s.UpdatedAtUtc = DateTime.UtcNow;

        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = businessId, Action = "SupplierEdited",
            EntityName = nameof(Supplier), EntityId = s.Id.ToString(),
            Details = "Before: " + before
        });
        // One save commits both the supplier change and its audit row.
        await _db.SaveChangesAsync(ct);
        return s;
    }
}
