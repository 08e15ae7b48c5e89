/*
 * Records money received from a customer or paid to a supplier. Each payment method validates the
 * request, runs the optional license check, confirms the party owes or is owed at least the
 * amount, and opens a transaction. It then spreads the amount over the party's open finalized
 * invoices oldest first, lowers the party's running balance, and posts a balanced two-line journal
 * entry through the accounting engine. An audit row follows, then SaveChanges and commit. The two
 * reference-type constants tag the posted entries so GetHistoryAsync can find them again by party.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

public sealed class PartyPaymentService : IPartyPaymentService
{
    /// <summary>
    /// Written to the journal entry's ReferenceType; GetHistoryAsync filters on exactly these two
    /// values, so changing one hides entries already posted under the old value.
    /// </summary>
    public const string CustomerReceiptRef = "CustomerReceipt";
    public const string SupplierPaymentRef = "SupplierPayment";

    private readonly IEllaVanDbContext _db;
    private readonly IAccountingEngine _accounting;
    /// <summary>
    /// Optional; when null, both payment methods skip the license check.
    /// </summary>
    private readonly ILicenseGate? _licenseGate;

    public PartyPaymentService(IEllaVanDbContext db, IAccountingEngine accounting, ILicenseGate? licenseGate = null)
    { _db = db; _accounting = accounting; _licenseGate = licenseGate; }

    /// <summary>
    /// Shared by both payment methods and run before any database work: zero or negative amounts
    /// are rejected, and so is Credit mode, since a payment must name how the money moved.
    /// </summary>
    private static void Validate(PartyPaymentRequest r)
    {
        if (r.Amount <= 0)
            throw new DomainException("PAY_INVALID_AMOUNT", "Amount must be greater than zero.");
        if (r.Mode == PaymentMode.Credit)
            throw new DomainException("PAY_INVALID_MODE", "Choose how the money was paid (cash, bank, UPI, card or cheque).");
    }

    // Cash is the only route that draws 1010 Cash; any non-cash mode draws 1020 Bank Account.
    private static string CashOrBank(PaymentMode m) => m == PaymentMode.Cash ? "1010" : "1020";

    // Goes on both lines of a receipt/payment so each one reconciles to a bank statement on its own.
    private static string Narration(string what, string party, PaymentMode mode, string? reference) =>
        $"{what} {party} by {mode}{(string.IsNullOrWhiteSpace(reference) ? "" : " (ref " + reference.Trim() + ")")}";

    public async Task<PartyPaymentResult> ReceiveFromCustomerAsync(PartyPaymentRequest r, CancellationToken ct = default)
    {
        Validate(r);
        if (_licenseGate is not null) await _licenseGate.EnsureCanCreateTransactionsAsync(ct);

        // Matching on BusinessId as well as Id means a party from another business is reported as
        // not found.
        var customer = await _db.Customers.FirstOrDefaultAsync(c => c.Id == r.PartyId && c.BusinessId == r.BusinessId, ct)
            ?? throw new DomainException("PAY_PARTY_NOT_FOUND", "Customer not found.");
        // Example: a balance of 500 with an amount of 600 fails with PAY_MORE_THAN_DUE; a balance
        // of 0 or below fails with PAY_NOTHING_DUE whatever the amount.
        if (customer.CurrentBalance <= 0)
            throw new DomainException("PAY_NOTHING_DUE", $"{customer.Name} has nothing outstanding.");
        if (r.Amount > customer.CurrentBalance)
            throw new DomainException("PAY_MORE_THAN_DUE",
                $"{customer.Name} owes {customer.CurrentBalance:N2}. Enter an amount up to that.");

        // The GL credit leaves 1100 and the sub-ledger balance moves down in the same transaction, so the two
        // stay equal. The receipt allocates to the oldest due invoices first.
        await using var tx = await _db.BeginTransactionAsync(ct);

        // Only finalized, non-quotation documents with something still due qualify; CreatedAtUtc
        // orders invoices that share a date.
        var invoices = await _db.SalesInvoices
            .Where(s => s.BusinessId == r.BusinessId && s.CustomerId == customer.Id
                        && s.Status == DocumentStatus.Finalized
                        && s.DocumentType != SalesDocumentType.Quotation
                        && s.BalanceAmount > 0)
            .OrderBy(s => s.InvoiceDate).ThenBy(s => s.CreatedAtUtc)
            .ToListAsync(ct);

        var applied = new List<(string, decimal)>();
        var left = r.Amount;
        // Example: 700 against balances of 400 then 500 takes 400 from the first (balance 0) and
        // 300 from the second (balance 200), so applied holds two rows. If the open invoices total
        // less than the amount, the rest is simply not allocated.
        foreach (var s in invoices)
        {
            if (left <= 0) break;
            var take = Math.Min(left, s.BalanceAmount);
            s.PaidAmount += take;
            s.BalanceAmount -= take;
            s.UpdatedAtUtc = DateTime.UtcNow;
            left -= take;
            applied.Add((s.InvoiceNumber, take));
        }

        // Reduced by the full amount, not just the allocated part, so this balance can fall below
        // the sum of open invoice balances.
        customer.CurrentBalance -= r.Amount;
        customer.UpdatedAtUtc = DateTime.UtcNow;

        var narration = Narration("Received from", customer.Name, r.Mode, r.Reference);
        // Debit cash or bank and credit 1100 tagged with the customer for the same amount, so the
        // entry balances.
        var entry = await _accounting.PostJournalEntryAsync(new PostJournalRequest(
            r.BusinessId, r.BranchId, r.FinancialYearId, r.Date, VoucherType.Receipt, narration,
            new[]
            {
                new JournalLineRequest(CashOrBank(r.Mode), r.Amount, 0, null, null, narration),
                new JournalLineRequest("1100", 0, r.Amount,
                    "Customer", customer.Id, narration)
            },
            ReferenceType: CustomerReceiptRef, ReferenceId: customer.Id,
            ReferenceNumber: r.Reference?.Trim(), CreatedByUserId: r.UserId), ct);

        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = r.BusinessId, UserId = r.UserId, Action = "CustomerPaymentReceived",
            EntityName = "Customer", EntityId = customer.Id.ToString(),
            Details = $"{entry.EntryNumber}: {r.Amount:N2} from {customer.Name} by {r.Mode}. " +
                      $"Applied to {string.Join(", ", applied.Select(a => $"{a.Item1} {a.Item2:N2}"))}."
        });
        // Saves the tracked invoice, customer and audit changes; an exception before the commit
        // leaves the transaction uncommitted when the await using disposes it.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The returned balance is the party's balance after this payment.
        return new PartyPaymentResult(entry.Id, entry.EntryNumber, r.Amount, customer.CurrentBalance, applied);
    }

    /// <summary>
    /// Mirrors ReceiveFromCustomerAsync for purchases: purchase orders are excluded instead of
    /// quotations, and the journal debits 2010 tagged with the supplier and credits cash or bank.
    /// </summary>
    public async Task<PartyPaymentResult> PayToSupplierAsync(PartyPaymentRequest r, CancellationToken ct = default)
    {
        Validate(r);
        if (_licenseGate is not null) await _licenseGate.EnsureCanCreateTransactionsAsync(ct);

        var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == r.PartyId && s.BusinessId == r.BusinessId, ct)
            ?? throw new DomainException("PAY_PARTY_NOT_FOUND", "Supplier not found.");
        if (supplier.CurrentBalance <= 0)
            throw new DomainException("PAY_NOTHING_DUE", $"Nothing is outstanding to {supplier.Name}.");
        if (r.Amount > supplier.CurrentBalance)
            throw new DomainException("PAY_MORE_THAN_DUE",
                $"You owe {supplier.Name} {supplier.CurrentBalance:N2}. Enter an amount up to that.");

        await using var tx = await _db.BeginTransactionAsync(ct);

        var invoices = await _db.PurchaseInvoices
            .Where(p => p.BusinessId == r.BusinessId && p.SupplierId == supplier.Id
                        && p.Status == DocumentStatus.Finalized
                        && p.DocumentType != PurchaseDocumentType.PurchaseOrder
                        && p.BalanceAmount > 0)
            .OrderBy(p => p.PurchaseDate).ThenBy(p => p.CreatedAtUtc)
            .ToListAsync(ct);

        var applied = new List<(string, decimal)>();
        var left = r.Amount;
        // Same oldest-first allocation as for customers, ordered by PurchaseDate then
        // CreatedAtUtc.
        foreach (var p in invoices)
        {
            if (left <= 0) break;
            var take = Math.Min(left, p.BalanceAmount);
            p.PaidAmount += take;
            p.BalanceAmount -= take;
            p.UpdatedAtUtc = DateTime.UtcNow;
            left -= take;
            applied.Add((p.PurchaseNumber, take));
        }

        // Reduced by the full amount even if the loop allocated less.
        supplier.CurrentBalance -= r.Amount;
        supplier.UpdatedAtUtc = DateTime.UtcNow;

        var narration = Narration("Paid to", supplier.Name, r.Mode, r.Reference);
        var entry = await _accounting.PostJournalEntryAsync(new PostJournalRequest(
            r.BusinessId, r.BranchId, r.FinancialYearId, r.Date, VoucherType.Payment, narration,
            new[]
            {
                new JournalLineRequest("2010", r.Amount, 0,
                    "Supplier", supplier.Id, narration),
                new JournalLineRequest(CashOrBank(r.Mode), 0, r.Amount, null, null, narration)
            },
            ReferenceType: SupplierPaymentRef, ReferenceId: supplier.Id,
            ReferenceNumber: r.Reference?.Trim(), CreatedByUserId: r.UserId), ct);

        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = r.BusinessId, UserId = r.UserId, Action = "SupplierPaymentMade",
            EntityName = "Supplier", EntityId = supplier.Id.ToString(),
            Details = $"{entry.EntryNumber}: {r.Amount:N2} to {supplier.Name} by {r.Mode}. " +
                      $"Applied to {string.Join(", ", applied.Select(a => $"{a.Item1} {a.Item2:N2}"))}."
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return new PartyPaymentResult(entry.Id, entry.EntryNumber, r.Amount, supplier.CurrentBalance, applied);
    }

    public async Task<IReadOnlyList<PartyPaymentHistoryRow>> GetHistoryAsync(
        Guid businessId, Guid partyId, int take = 50, CancellationToken ct = default)
    {
        // Matches entries of either reference type whose ReferenceId is this party, newest first
        // by entry date then creation time, capped at take rows.
        var entries = await _db.JournalEntries.Include(j => j.Lines)
            .Where(j => j.BusinessId == businessId && j.ReferenceId == partyId
                        && (j.ReferenceType == CustomerReceiptRef || j.ReferenceType == SupplierPaymentRef))
            .OrderByDescending(j => j.EntryDate).ThenByDescending(j => j.CreatedAtUtc)
            .Take(take).ToListAsync(ct);

        // For entries posted by this service the only nonzero debit is the payment amount, so the
        // debit total reports what was received or paid.
        return entries.Select(j => new PartyPaymentHistoryRow(
            j.EntryDate, j.EntryNumber, j.Narration, j.Lines.Sum(l => l.DebitAmount))).ToList();
    }
}
