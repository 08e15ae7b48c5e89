/*
 * Builds read-only business reports from the EF Core context, always scoped to one business and,
 * for invoice-based figures, to finalized documents only. Dashboard totals and counts are computed
 * by the database with SumAsync and CountAsync. The statutory and analytics reports load matching
 * rows with ToListAsync and then group and sum them in memory. The service holds no state besides
 * the injected context, so its methods are independent and can be called in any order.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>
/// The reporting module's data engine: dashboard KPIs, statutory reports (GSTR-3B /
/// sales tax / HSN), business analytics (cash flow, ageing, stock velocity).
/// </summary>
public sealed class ReportingService : IReportingService
{
    /// <summary>
    /// Sole data source; every query below reads through it and nothing is written back.
    /// </summary>
    private readonly IEllaVanDbContext _db;

    public ReportingService(IEllaVanDbContext db) => _db = db;

    public async Task<DashboardMetrics> GetDashboardMetricsAsync(Guid businessId,
        Guid warehouseId, DateOnly today, int nearExpiryDays, CancellationToken ct = default)
    {
        // First day of today's month, so the month-to-date ranges below run from this date to
        // today inclusive.
        var monthStart = new DateOnly(today.Year, today.Month, 1);

        // Casting to decimal? makes SumAsync return null when no rows match, and ?? 0m turns that
        // into zero, so a day with no sales gives 0 instead of an error.
        decimal salesToday = await _db.SalesInvoices
            .Where(s => s.BusinessId == businessId && s.Status == DocumentStatus.Finalized && s.InvoiceDate == today)
            .SumAsync(s => (decimal?)s.GrandTotal, ct) ?? 0m;
        decimal salesMonth = await _db.SalesInvoices
            .Where(s => s.BusinessId == businessId && s.Status == DocumentStatus.Finalized
                        && s.InvoiceDate >= monthStart && s.InvoiceDate <= today)
            .SumAsync(s => (decimal?)s.GrandTotal, ct) ?? 0m;
        decimal purchasesMonth = await _db.PurchaseInvoices
            .Where(p => p.BusinessId == businessId && p.Status == DocumentStatus.Finalized
                        && p.PurchaseDate >= monthStart && p.PurchaseDate <= today)
            .SumAsync(p => (decimal?)p.GrandTotal, ct) ?? 0m;

        // Receivables and payables come from the stored running balances of active parties, not
        // from invoice totals, so inactive parties are left out.
        decimal receivables = await _db.Customers
            .Where(c => c.BusinessId == businessId && c.IsActive)
            .SumAsync(c => (decimal?)c.CurrentBalance, ct) ?? 0m;
        decimal payables = await _db.Suppliers
            .Where(s => s.BusinessId == businessId && s.IsActive)
            .SumAsync(s => (decimal?)s.CurrentBalance, ct) ?? 0m;

        // Stock value and the low-stock count cover only the given warehouse, while the
        // near-expiry count below covers batches in every warehouse of the business.
        decimal stockValue = await _db.StockBalances
            .Where(b => b.BusinessId == businessId && b.WarehouseId == warehouseId)
            .SumAsync(b => (decimal?)b.TotalValue, ct) ?? 0m;

        // Equality counts as low: a product with 5 on hand and a minimum of 5 is counted.
        var lowStockBalances = await _db.StockBalances
            .Include(b => b.Product)
            .CountAsync(b => b.BusinessId == businessId && b.WarehouseId == warehouseId
                             && b.Product.TrackStock
                             && b.QuantityOnHand <= b.Product.MinimumStockLevel, ct);

        // The cutoff is inclusive and there is no lower bound, so with nearExpiryDays 30 a batch
        // expiring exactly 30 days out is counted, and so is any already-expired batch that still
        // has available quantity.
        var expiryCutoff = today.AddDays(nearExpiryDays);
        int nearExpiry = await _db.StockBatches.CountAsync(
            b => b.BusinessId == businessId && b.Status == BatchStatus.Active
                 && b.AvailableQuantity > 0
                 && b.ExpiryDate != null
                 && b.ExpiryDate <= expiryCutoff, ct);

        return new DashboardMetrics(salesToday, salesMonth, purchasesMonth,
            receivables, payables, stockValue, lowStockBalances, nearExpiry);
    }

    public async Task<Gstr3BSummary> GetGstr3BSummaryAsync(Guid businessId, DateOnly fromDate, DateOnly toDate,
        CancellationToken ct = default)
    {
        // Sales and purchases are loaded in full and summed in memory; a range with no invoices
        // gives zero for every total.
        var sales = await _db.SalesInvoices
            .Where(s => s.BusinessId == businessId
                        && s.Status == DocumentStatus.Finalized
                        && s.InvoiceDate >= fromDate
                        && s.InvoiceDate <= toDate)
            .ToListAsync(ct);
        var purchases = await _db.PurchaseInvoices
            .Where(p => p.BusinessId == businessId
                        && p.Status == DocumentStatus.Finalized
                        && p.PurchaseDate >= fromDate
                        && p.PurchaseDate <= toDate)
            .ToListAsync(ct);

        var outwardTaxable = sales.Sum(s => s.TaxableAmount);
        var outwardCgst = sales.Sum(s => s.CgstAmount);
        var outwardSgst = sales.Sum(s => s.SgstAmount);
        var outwardIgst = sales.Sum(s => s.IgstAmount);
        var outwardCess = sales.Sum(s => s.CessAmount);

        var itcTaxable = purchases.Sum(p => p.TaxableAmount);
        var itcCgst = purchases.Sum(p => p.CgstAmount);
        var itcSgst = purchases.Sum(p => p.SgstAmount);
        var itcIgst = purchases.Sum(p => p.IgstAmount);
        var itcCess = purchases.Sum(p => p.CessAmount);

        // Net payable is clamped at zero: output tax of 1000 against input credit of 1200 reports
        // 0, not -200.
        var netPayable = Math.Max(0m, (outwardCgst + outwardSgst + outwardIgst + outwardCess)
                                      - (itcCgst + itcSgst + itcIgst + itcCess));
        return new Gstr3BSummary(fromDate, toDate,
            outwardTaxable, outwardCgst, outwardSgst, outwardIgst, outwardCess,
            itcTaxable, itcCgst, itcSgst, itcIgst, itcCess, netPayable);
    }

    public async Task<SalesTaxReport> GetSalesTaxReportAsync(Guid businessId, DateOnly fromDate, DateOnly toDate,
        CancellationToken ct = default)
    {
        var sales = await _db.SalesInvoices
            .Where(s => s.BusinessId == businessId
                        && s.Status == DocumentStatus.Finalized
                        && s.InvoiceDate >= fromDate
                        && s.InvoiceDate <= toDate)
            .ToListAsync(ct);

        // Credit notes count as negative, so a 500 invoice and a 200 credit note in the same group
        // net to 300.
        decimal Sign(SalesInvoice s) => s.DocumentType == SalesDocumentType.CreditNote ? -1m : 1m;
        decimal SumSigned(IEnumerable<SalesInvoice> group, Func<SalesInvoice, decimal> f) => group.Sum(s => Sign(s) * f(s));

        // A missing jurisdiction name is grouped under "No jurisdiction", and the same
        // jurisdiction with two different rates produces two separate rows.
        var rows = sales
            .GroupBy(s => new { Jurisdiction = s.SalesTaxJurisdictionName ?? "No jurisdiction", Rate = s.SalesTaxRatePercent })
            .Select(g =>
            {
                var salesTaxable = SumSigned(g, s => s.TaxableAmount);
                var exemptSales = SumSigned(g, s => s.ExemptSalesAmount);
                // The invoice count skips credit notes while the amounts net them in; the taxable
                // sales column is taxable minus exempt, for example 1000 taxable with 200 exempt
                // gives 800.
                return new SalesTaxReportRow(
                    g.Key.Jurisdiction,
                    g.Key.Rate,
                    g.Count(s => s.DocumentType != SalesDocumentType.CreditNote),
                    salesTaxable,
                    exemptSales,
                    salesTaxable - exemptSales,
                    SumSigned(g, s => s.StateTaxAmount),
                    SumSigned(g, s => s.CountyTaxAmount),
                    SumSigned(g, s => s.CityTaxAmount),
                    SumSigned(g, s => s.SpecialTaxAmount),
                    SumSigned(g, s => s.SalesTaxAmount));
            })
            .OrderBy(r => r.Jurisdiction)
            .ToList();

        return new SalesTaxReport(fromDate, toDate, rows);
    }

    public async Task<IReadOnlyList<HsnSummaryRow>> GetHsnSummaryAsync(Guid businessId, DateOnly fromDate,
        DateOnly toDate, CancellationToken ct = default)
    {
        // Sales lines are filtered through their parent invoice, so the invoice's business, status
        // and date decide which lines are included.
        var items = await _db.SalesItems
            .Include(i => i.SalesInvoice)
            .Where(i => i.SalesInvoice.BusinessId == businessId
                        && i.SalesInvoice.Status == DocumentStatus.Finalized
                        && i.SalesInvoice.InvoiceDate >= fromDate
                        && i.SalesInvoice.InvoiceDate <= toDate)
            .ToListAsync(ct);

        // Null, empty or whitespace-only codes are merged into one "UNSPECIFIED" row, and rows are
        // sorted by code text.
        var rows = items
            .GroupBy(i => string.IsNullOrWhiteSpace(i.HsnSacCode) ? "UNSPECIFIED" : i.HsnSacCode!)
            .Select(g => new HsnSummaryRow(
                g.Key,
                g.Sum(x => x.Quantity),
                g.Sum(x => x.TaxableAmount),
                g.Sum(x => x.CgstAmount),
                g.Sum(x => x.SgstAmount),
                g.Sum(x => x.IgstAmount),
                g.Sum(x => x.CessAmount)))
            .OrderBy(r => r.HsnCode)
            .ToList();
        return rows;
    }

    public async Task<CashFlowSummary> GetCashFlowSummaryAsync(Guid businessId, DateOnly fromDate, DateOnly toDate,
        CancellationToken ct = default)
    {
        // Only the cash-in-hand and bank account codes count as cash; all other accounts are
        // ignored.
        var cashAccounts = new[] { Common.AccountCodes.CashInHand, Common.AccountCodes.BankAccount };
        // Lines before fromDate are loaded as well, because the opening balance is built from
        // them.
        var lines = await _db.JournalEntryLines
            .Include(l => l.JournalEntry)
            .Where(l => l.JournalEntry.BusinessId == businessId
                        && l.JournalEntry.EntryDate <= toDate
                        && (l.Account!.Code == cashAccounts[0] || l.Account.Code == cashAccounts[1]))
            .ToListAsync(ct);

        // Cash is a debit-balance account, so the balance is debits minus credits.
        decimal Balance(IEnumerable<JournalEntryLine> src) => src.Sum(l => l.DebitAmount - l.CreditAmount);

        var openingCash = Balance(lines.Where(l => l.JournalEntry.EntryDate < fromDate));
        // Inflows and outflows are gross debit and credit totals inside the range, not netted per
        // entry.
        var periodInflows = lines.Where(l => l.JournalEntry.EntryDate >= fromDate
                                             && l.JournalEntry.EntryDate <= toDate).Sum(l => l.DebitAmount);
        var periodOutflows = lines.Where(l => l.JournalEntry.EntryDate >= fromDate
                                              && l.JournalEntry.EntryDate <= toDate).Sum(l => l.CreditAmount);
        var closingCash = Balance(lines.Where(l => l.JournalEntry.EntryDate <= toDate));
        // Net change is closing minus opening, which equals inflows minus outflows: opening 500,
        // debits 300 and credits 100 give closing 700 and a net change of 200.
        return new CashFlowSummary(fromDate, toDate, periodInflows, periodOutflows,
            closingCash - openingCash, closingCash);
    }

    public async Task<IReadOnlyList<PartyAgeingRow>> GetReceivableAgeingAsync(Guid businessId, DateOnly asOfDate,
        CancellationToken ct = default)
    {
        // Customer-wise receivable ageing, bucketed by invoice age in
        // 0-30, 31-60 and over-60 day bands.
        var invoices = await _db.SalesInvoices
            .Include(s => s.Customer)
            .Where(s => s.BusinessId == businessId
                        && s.Status == DocumentStatus.Finalized
                        && s.BalanceAmount > 0)
            .ToListAsync(ct);

        // Rows are grouped by customer name, so two customers with the same name share one row,
        // and invoices without a loaded customer go under "Unknown".
        var rows = invoices
            .GroupBy(s => s.Customer?.Name ?? "Unknown")
            .Select(g =>
            {
                var current = 0m;
                var days31to60 = 0m;
                var over60 = 0m;
                foreach (var inv in g)
                {
                    // Age is whole days between the two dates: 30 days is still current, 45 days
                    // falls in 31-60, and an invoice dated after asOfDate has a negative age and
                    // lands in current.
                    var age = asOfDate.DayNumber - inv.InvoiceDate.DayNumber;
                    if (age <= 30) current += inv.BalanceAmount;
                    else if (age <= 60) days31to60 += inv.BalanceAmount;
                    else over60 += inv.BalanceAmount;
                }
                // Total outstanding is the sum of the three bands, and it drives the descending
                // sort so the largest debtors come first.
                return new PartyAgeingRow(g.Key, "Customer", current, days31to60, over60,
                    current + days31to60 + over60);
            })
            .OrderByDescending(r => r.TotalOutstanding)
            .ToList();
        return rows;
    }

    public async Task<IReadOnlyList<StockVelocityRow>> GetStockVelocityAsync(Guid businessId, Guid warehouseId,
        DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
    {
        // Only stock-tracked products with a balance in this warehouse get a row, but the sold
        // quantities below are summed over sales in every warehouse.
        var balances = await _db.StockBalances
            .Include(b => b.Product)
            .Where(b => b.BusinessId == businessId && b.WarehouseId == warehouseId && b.Product.TrackStock)
            .ToListAsync(ct);

        // Units sold per product over the period, from posted sales lines.
        var sold = await _db.SalesItems
            .Include(i => i.SalesInvoice)
            .Where(i => i.SalesInvoice.BusinessId == businessId
                        && i.SalesInvoice.Status == DocumentStatus.Finalized
                        && i.SalesInvoice.InvoiceDate >= fromDate
                        && i.SalesInvoice.InvoiceDate <= toDate)
            .GroupBy(i => i.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(x => x.BaseQuantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Qty, ct);

        var rows = balances.Select(b =>
        {
            // A product with no sales line in the period gets 0 and is classed as dead stock.
            var soldQty = sold.GetValueOrDefault(b.ProductId, 0m);
            // Quantities are decimal, so 0 is dead stock, 10 or more is fast moving, and anything
            // in between, such as 9.5, is slow moving.
            var classification = soldQty == 0m
                ? "Dead Stock"
                : soldQty >= 10 ? "Fast Moving" : "Slow Moving";
            return new StockVelocityRow(b.Product.Sku, b.Product.Name,
                b.QuantityOnHand, soldQty, classification);
        })
        .OrderByDescending(r => r.UnitsSoldInPeriod)
        .ToList();
        return rows;
    }
}
