/*
 * Implements double-entry bookkeeping per business on top of the injected EF Core context: it
 * seeds a default chart of accounts, posts and reverses balanced journal entries, and derives
 * trial balance, profit and loss, and balance sheet figures. Posting resolves each line's account
 * code to an account of the same business, so matching accounts must exist before any posting.
 * Reversal builds mirrored lines and sends them through the same posting path, then marks the
 * original. The balance sheet is computed from the trial balance, so both use the same
 * opening-balance and posted-date rules. Each writing method calls SaveChangesAsync itself.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Engines;

public sealed class AccountingEngine : IAccountingEngine
{
    private readonly IEllaVanDbContext _db;

    public AccountingEngine(IEllaVanDbContext db)
    {
        _db = db;
    }

    #region System Chart of Accounts Seeding

    /// <summary>
    /// Runs at most once per business: if any account already exists for it, nothing is added, even
    /// when that set is partial. Every row added is flagged as a system account and active.
    /// </summary>
    public async Task SeedDefaultChartOfAccountsAsync(Guid businessId, CancellationToken ct = default)
    {
        var exists = await _db.Accounts.AnyAsync(a => a.BusinessId == businessId, ct);
        if (exists) return;

        // Later code depends on these codes: profit and loss treats 5010 alone as cost of goods
        // sold and every other expense account as operating expense.
        var defaults = new List<(string Code, string Name, AccountType Type, NormalBalance Normal)>
        {
            ("1010", "Cash in Hand", AccountType.Asset, NormalBalance.Debit),
            ("1020", "Bank Account", AccountType.Asset, NormalBalance.Debit),
            ("1100", "Accounts Receivable (Debtors)", AccountType.Asset, NormalBalance.Debit),
            ("1200", "Inventory Asset", AccountType.Asset, NormalBalance.Debit),
            ("1310", "Input CGST", AccountType.Asset, NormalBalance.Debit),
            ("1320", "Input SGST", AccountType.Asset, NormalBalance.Debit),
            ("1330", "Input IGST", AccountType.Asset, NormalBalance.Debit),
            ("1340", "Input Cess", AccountType.Asset, NormalBalance.Debit),
            ("2010", "Accounts Payable (Creditors)", AccountType.Liability, NormalBalance.Credit),
            ("2110", "Output CGST", AccountType.Liability, NormalBalance.Credit),
            ("2120", "Output SGST", AccountType.Liability, NormalBalance.Credit),
            ("2130", "Output IGST", AccountType.Liability, NormalBalance.Credit),
            ("2140", "Output Cess", AccountType.Liability, NormalBalance.Credit),
            ("3010", "Owner's Capital", AccountType.Equity, NormalBalance.Credit),
            ("3020", "Retained Earnings", AccountType.Equity, NormalBalance.Credit),
            ("3090", "Opening Balance Equity", AccountType.Equity, NormalBalance.Credit),
            ("4010", "Sales Revenue", AccountType.Revenue, NormalBalance.Credit),
            ("4020", "Other Income", AccountType.Revenue, NormalBalance.Credit),
            ("5010", "Cost of Goods Sold", AccountType.Expense, NormalBalance.Debit),
            ("5020", "Purchase Freight & Charges", AccountType.Expense, NormalBalance.Debit),
            ("5100", "Operating Expenses", AccountType.Expense, NormalBalance.Debit),
            ("5200", "Inventory Shrinkage & Expiry Write-Off", AccountType.Expense, NormalBalance.Debit),
            ("5900", "Round-Off Adjustment", AccountType.Expense, NormalBalance.Debit)
        };

        // US Tax Regime - Drop GST-specific ledgers; Add generic Sales Tax Payable
        var regime = await _db.Businesses
            .Where(b => b.Id == businessId)
            .Select(b => b.TaxRegime)
            .FirstOrDefaultAsync(ct);

        // For the US regime the eight GST ledgers are dropped, seven accounts are renamed, and
        // Sales Tax Payable (2150) is added; any other regime keeps the list unchanged.
        if (regime == TaxRegime.UsSalesTax)
        {
            var gstCodes = new HashSet<string> { "1310", "1320", "1330", "1340", "2110", "2120", "2130", "2140" };
            var usNames = new Dictionary<string, string>
            {
                ["1010"] = "Cash on Hand",
                ["1020"] = "Checking Account",
                ["1100"] = "Accounts Receivable",
                ["2010"] = "Accounts Payable",
                ["3010"] = "Owner's Equity",
                ["5020"] = "Freight-In & Purchase Costs",
                ["5900"] = "Rounding Adjustment"
            };

            // Only the name changes; code, type, normal side and list order are kept for every
            // surviving row.
            defaults = defaults
                .Where(d => !gstCodes.Contains(d.Code))
                .Select(d => usNames.TryGetValue(d.Code, out var usName) ? (d.Code, usName, d.Type, d.Normal) : d)
                .ToList();

            // Puts 2150 directly after Accounts Payable in the list; 2010 is not a GST code, so
            // FindIndex finds it rather than returning -1.
            defaults.Insert(defaults.FindIndex(d => d.Code == "2010") + 1, ("2150", "Sales Tax Payable", AccountType.Liability, NormalBalance.Credit));
        }

        // Accounts are only tracked here; the single save below writes the whole chart in one
        // call.
        foreach (var (code, name, type, normal) in defaults)
        {
            _db.Accounts.Add(new Account
            {
                BusinessId = businessId,
                Code = code,
                Name = name,
                AccountType = type,
                NormalBalance = normal,
                IsSystemAccount = true,
                IsActive = true,
            });
        }

        await _db.SaveChangesAsync(ct);
    }

    #endregion

    #region Journal Posting

    /// <summary>
    /// Validates the lines, resolves codes to accounts, numbers the entry and saves it with its
    /// lines. Lines where both amounts are zero pass validation but are neither totalled nor
    /// stored. Example: Dr Cash 100, Cr Sales 100, plus a zero line gives totals 100 and 100 and
    /// stores two lines.
    /// </summary>
    public async Task<JournalEntry> PostJournalEntryAsync(PostJournalRequest request, CancellationToken ct = default)
    {
        // Counted before zero lines are skipped; since totals must balance and be non-zero, any
        // accepted entry still has at least one debit line and one credit line.
        if (request.Lines.Count < 2)
            throw new DomainException("ACC_MIN_LINES", "A journal entry must have at least two lines.");

        decimal totalDebit = 0m, totalCredit = 0m;
        foreach (var line in request.Lines)
        {
            if (line.DebitAmount < 0 || line.CreditAmount < 0)
                throw new DomainException("ACC_NEGATIVE_LINE", "Debit and credit amounts cannot be negative.");
            
            if (line.DebitAmount > 0 && line.CreditAmount > 0)
                throw new DomainException("ACC_BOTH_SIDES", "A single journal line cannot have both debit and credit amounts.");

            // Mirrors the filter used when lines are stored, so the totals match exactly what is
            // saved.
            if (line.DebitAmount > 0 || line.CreditAmount > 0)
            {
                totalDebit += line.DebitAmount;
                totalCredit += line.CreditAmount;
            }
        }

        // Exact decimal comparison with no tolerance: 100.00 against 99.99 is rejected.
        if (totalDebit != totalCredit)
            throw new UnbalancedJournalException(totalDebit, totalCredit);

        // Reached by entries whose lines are all zero, since those balance at 0 and 0.
        if (totalDebit == 0)
            throw new DomainException("ACC_ZERO_ENTRY", "Journal entry total cannot be zero.");

        // The lookup is scoped to the request's business and has no IsActive filter, so inactive
        // accounts can still be posted to; a code belonging only to another business is reported
        // as missing.
        var codes = request.Lines.Select(l => l.AccountCode).Distinct().ToList();
        var accounts = await _db.Accounts
            .Where(a => a.BusinessId == request.BusinessId && codes.Contains(a.Code))
            .ToDictionaryAsync(a => a.Code, ct);

        foreach (var code in codes)
        {
            if (!accounts.ContainsKey(code))
                throw new DomainException("ACC_MISSING_ACCOUNT", $"Account with code '{code}' not found for this business.");
        }

        // Counts every entry of the business regardless of date or financial year. Example: 41
        // existing entries gives the suffix 00042, prefixed by JV- and the entry date as yyyyMM.
        var countForFY = await _db.JournalEntries.CountAsync(j => j.BusinessId == request.BusinessId, ct);
        var generatedNumber = $"JV-{request.EntryDate:yyyyMM}-{(countForFY + 1):D5}";

        // Marked posted at creation, so the entry counts in the trial balance and profit and loss
        // right after this save.
        var entry = new JournalEntry
        {
            BusinessId = request.BusinessId,
            BranchId = request.BranchId,
            FinancialYearId = request.FinancialYearId,
            EntryNumber = generatedNumber,
            EntryDate = request.EntryDate,
            VoucherType = request.VoucherType,
            Narration = request.Narration,
            ReferenceType = request.ReferenceType,
            ReferenceId = request.ReferenceId,
            ReferenceNumber = request.ReferenceNumber,
            IsPosted = true,
            CreatedByUserId = request.CreatedByUserId,
        };

        // Every code here was checked above, so the dictionary lookup cannot miss.
        foreach (var line in request.Lines.Where(l => l.DebitAmount > 0 || l.CreditAmount > 0))
        {
            entry.Lines.Add(new JournalEntryLine
            {
                AccountId = accounts[line.AccountCode].Id,
                DebitAmount = line.DebitAmount,
                CreditAmount = line.CreditAmount,
                PartyType = line.PartyType,
                PartyId = line.PartyId,
                Description = line.Description,
            });
        }

        _db.JournalEntries.Add(entry);
        // The entry and its lines are written in the same save.
        await _db.SaveChangesAsync(ct);
        return entry;
    }

    /// <summary>
    /// Loads the original with its lines and accounts, swaps each line's debit and credit, posts
    /// that as a new entry dated reversalDate, then flags the original. The reversal and the flag
    /// are written by two separate saves.
    /// </summary>
    public async Task<JournalEntry> ReverseJournalEntryAsync(
        Guid journalEntryId, DateOnly reversalDate, string reason, Guid? userId = null, CancellationToken ct = default)
    {
        var original = await _db.JournalEntries
            .Include(j => j.Lines).ThenInclude(l => l.Account)
            .FirstOrDefaultAsync(j => j.Id == journalEntryId, ct)
            ?? throw new DomainException("ACC_ENTRY_NOT_FOUND", "Journal entry not found.");

        // An entry already flagged is rejected, so a single original has at most one reversal
        // recorded through this method.
        if (original.IsReversed)
            throw new DomainException("ACC_ALREADY_REVERSED", $"Journal entry {original.EntryNumber} is already reversed.");

        // Stored lines always have exactly one non-zero side, so the swapped lines balance and
        // pass posting. Example: Dr Cash 500, Cr Sales 500 becomes Dr Sales 500, Cr Cash 500.
        var reversalLines = original.Lines.Select(l => new JournalLineRequest(
            AccountCode: l.Account.Code,
            DebitAmount: l.CreditAmount,
            CreditAmount: l.DebitAmount,
            PartyType: l.PartyType,
            PartyId: l.PartyId,
            Description: $"Reversal: {l.Description}")).ToList();

        // Account codes are looked up again under the original's business; branch, financial year
        // and voucher type are carried over.
        var reversal = await PostJournalEntryAsync(new PostJournalRequest(
            BusinessId: original.BusinessId,
            BranchId: original.BranchId,
            FinancialYearId: original.FinancialYearId,
            EntryDate: reversalDate,
            VoucherType: original.VoucherType,
            Narration: $"Reversal of {original.EntryNumber}: {reason}",
            Lines: reversalLines,
            ReferenceType: "JournalReversal",
            ReferenceId: original.Id,
            ReferenceNumber: original.EntryNumber,
            CreatedByUserId: userId), ct);

        // Runs after the reversal is saved, so reversal.Id refers to a stored entry.
        original.IsReversed = true;
        original.ReversedByEntryId = reversal.Id;
        original.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        return reversal;
    }

    #endregion

    #region Financial Statements

    /// <summary>
    /// Lists active accounts by code, combining each account's opening balance with its posted
    /// lines dated on or before asOfDate. Net is debits minus credits; positive goes to the debit
    /// column, negative to the credit column, zero is skipped. Example: a credit-normal account
    /// with opening 0, credits 1000 and debits 200 nets -800 and shows CreditBalance 800.
    /// </summary>
    public async Task<IReadOnlyList<TrialBalanceRow>> GetTrialBalanceAsync(
        Guid businessId, DateOnly asOfDate, CancellationToken ct = default)
    {
        var accounts = await _db.Accounts.Where(a => a.BusinessId == businessId && a.IsActive).OrderBy(a => a.Code).ToListAsync(ct);
        
        // Single query grouped by AccountId
        var balancesByAccount = await _db.JournalEntryLines
            .Where(l => l.JournalEntry.BusinessId == businessId && l.JournalEntry.IsPosted && l.JournalEntry.EntryDate <= asOfDate)
            .GroupBy(l => l.AccountId)
            .Select(g => new { AccountId = g.Key, Debits = g.Sum(x => x.DebitAmount), Credits = g.Sum(x => x.CreditAmount) })
            .ToDictionaryAsync(x => x.AccountId, ct);

        var rows = new List<TrialBalanceRow>();
        foreach (var account in accounts)
        {
            // Accounts with no lines get no group, leaving balanceRow null and both sums at 0.
            balancesByAccount.TryGetValue(account.Id, out var balanceRow);
            var rawDebits = balanceRow?.Debits ?? 0;
            var rawCredits = balanceRow?.Credits ?? 0;

            // Incorporate opening balances based on normal balance side
            if (account.NormalBalance == NormalBalance.Debit)
                rawDebits += account.OpeningBalance;
            else
                rawCredits += account.OpeningBalance;

            var net = rawDebits - rawCredits;
            if (net == 0) continue;

            rows.Add(new TrialBalanceRow(
                account.Id,
                account.Code,
                account.Name,
                account.AccountType,
                DebitBalance: net > 0 ? net : 0m,
                CreditBalance: net < 0 ? Math.Abs(net) : 0m));
        }
        return rows;
    }

    /// <summary>
    /// Sums only posted lines dated within the inclusive range on revenue and expense accounts;
    /// opening balances are not used here, and inactive accounts are included. Example: revenue
    /// 1000, account 5010 at 600 and other expenses 150 give gross 400 and net 250.
    /// </summary>
    public async Task<ProfitAndLossReport> GetProfitAndLossAsync(
        Guid businessId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
    {
        var revenueExpenseLines = await _db.JournalEntryLines
            .Include(l => l.Account)
            .Where(l => l.JournalEntry.BusinessId == businessId && l.JournalEntry.IsPosted &&
                        l.JournalEntry.EntryDate >= fromDate && l.JournalEntry.EntryDate <= toDate &&
                        (l.Account.AccountType == AccountType.Revenue || l.Account.AccountType == AccountType.Expense))
            .ToListAsync(ct);

        var revenue = revenueExpenseLines.Where(l => l.Account.AccountType == AccountType.Revenue)
            .Sum(l => l.CreditAmount - l.DebitAmount);
        
        // Cost of goods sold is identified only by code 5010, so a business whose chart lacks that
        // code reports zero here.
        var cogs = revenueExpenseLines.Where(l => l.Account.Code == "5010")
            .Sum(l => l.DebitAmount - l.CreditAmount);
        
        var operatingExpenses = revenueExpenseLines.Where(l => l.Account.AccountType == AccountType.Expense && l.Account.Code != "5010")
            .Sum(l => l.DebitAmount - l.CreditAmount);

        var grossProfit = revenue - cogs;
        var netProfit = grossProfit - operatingExpenses;

        return new ProfitAndLossReport(fromDate, toDate, revenue, cogs, grossProfit, operatingExpenses, netProfit);
    }

    /// <summary>
    /// Built from the trial balance, so revenue and expense cover every posted line up to asOfDate
    /// rather than one period. Example: assets 10000, liabilities 3000, equity accounts 5000,
    /// revenue 4000 and expense 2000 give net income 2000, and 3000 + 5000 + 2000 = 10000, so
    /// IsBalanced is true.
    /// </summary>
    public async Task<BalanceSheetReport> GetBalanceSheetAsync(
        Guid businessId, DateOnly asOfDate, CancellationToken ct = default)
    {
        var all = await GetTrialBalanceAsync(businessId, asOfDate, ct);

        var assets = all.Where(r => r.AccountType == AccountType.Asset).Sum(r => r.DebitBalance - r.CreditBalance);
        var liabilities = all.Where(r => r.AccountType == AccountType.Liability).Sum(r => r.CreditBalance - r.DebitBalance);
        var baseEquity = all.Where(r => r.AccountType == AccountType.Equity).Sum(r => r.CreditBalance - r.DebitBalance);

        var revenue = all.Where(r => r.AccountType == AccountType.Revenue).Sum(r => r.CreditBalance - r.DebitBalance);
        var expense = all.Where(r => r.AccountType == AccountType.Expense).Sum(r => r.DebitBalance - r.CreditBalance);
        var currentNetIncome = revenue - expense;

        var equity = baseEquity + currentNetIncome;
        // Exact decimal equality, with no rounding tolerance.
        var isBalanced = assets == liabilities + equity;

        // TotalEquity holds equity accounts only; CurrentPeriodNetProfit is reported separately and must
        // be added to match the IsBalanced check.
        return new BalanceSheetReport(
            AsOfDate: asOfDate,
            TotalAssets: assets,
            TotalLiabilities: liabilities,
            TotalEquity: baseEquity,
            CurrentPeriodNetProfit: currentNetIncome,
            IsBalanced: isBalanced);
    }

    #endregion
}
