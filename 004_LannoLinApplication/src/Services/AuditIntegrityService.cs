/*
 * Checks one business's posted accounting and stock data for internal consistency, and lists its
 * recent audit entries. The integrity check loads each posted journal entry with its lines and
 * flags any whose debit and credit totals differ. It then compares every stock balance's quantity
 * on hand with the sum of its warehouse and product's stock movements. Each discrepancy raises a
 * counter and adds a readable message, and the report counts as passing only when no message was
 * collected.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

public sealed class AuditIntegrityService : IAuditIntegrityService
{
    private readonly IEllaVanDbContext _db;
    public AuditIntegrityService(IEllaVanDbContext db) => _db = db;

    public async Task<IntegrityCheckReport> VerifyIntegrityAsync(Guid businessId, CancellationToken ct = default)
    {
        var issues = new List<string>();

        // 1. Check journal entry balance (debits == credits per voucher)
        var journals = await _db.JournalEntries.Include(j => j.Lines)
            .Where(j => j.BusinessId == businessId && j.IsPosted).ToListAsync(ct);
        var unbalanced = 0;
        foreach (var j in journals)
        {
            var sumDebit = j.Lines.Sum(l => l.DebitAmount);
            var sumCredit = j.Lines.Sum(l => l.CreditAmount);
            // The decimals are compared exactly, with no tolerance, so Dr=100.00 and Cr=99.99
            // already counts as one unbalanced entry.
            if (sumDebit != sumCredit)
            {
                unbalanced++;
                issues.Add($"Unbalanced Journal {j.EntryNumber}: Dr={sumDebit:N2}, Cr={sumCredit:N2}");
            }
        }

        // 2. Check StockBalance.QuantityOnHand consistency with StockMovement running sum
        var balances = await _db.StockBalances.Include(b => b.Product).Where(b => b.BusinessId == businessId).ToListAsync(ct);
        // Movements are summed in the database per (warehouse, product) pair, and that signed
        // total is used directly as the on-hand quantity the ledger expects.
        var movementSums = await _db.StockMovements.Where(m => m.BusinessId == businessId)
            .GroupBy(m => new { m.WarehouseId, m.ProductId })
            .Select(g => new { g.Key.WarehouseId, g.Key.ProductId, Sum = g.Sum(x => x.QuantityInBaseUnits) })
            .ToDictionaryAsync(x => (x.WarehouseId, x.ProductId), x => x.Sum, ct);

        var stockMismatches = 0;
        foreach (var bal in balances)
        {
            // A balance row with no movements is compared against 0, so any nonzero quantity on
            // hand then counts as a mismatch; movement groups without a balance row are never
            // checked.
            var ledgerQty = movementSums.GetValueOrDefault((bal.WarehouseId, bal.ProductId), 0m);
            if (bal.QuantityOnHand != ledgerQty)
            {
                stockMismatches++;
                issues.Add($"Stock mismatch for '{bal.Product?.Name ?? bal.ProductId.ToString()}': Balance={bal.QuantityOnHand:N2}, Ledger={ledgerQty:N2}");
            }
        }

        return new IntegrityCheckReport(issues.Count == 0, journals.Count, unbalanced, balances.Count, stockMismatches, issues);
    }

    public async Task<IReadOnlyList<AuditLog>> GetRecentAuditLogsAsync(Guid businessId, int take = 100, CancellationToken ct = default)
    {
        // Returns the newest entries first, at most take rows.
        return await _db.AuditLogs.Where(a => a.BusinessId == businessId).OrderByDescending(a => a.TimestampUtc).Take(take).ToListAsync(ct);
    }
}
