namespace LannoLin.Application.Common;

/// <summary>
/// Well-known account codes of the built-in chart of accounts.
///
/// These map the books anchor: a journal built on these is already double-entry
/// correct, so every later phase (sales, purchases, GST, payments, cases,
/// loans) inherits that correctness instead of re-deriving it. The codes are
/// also what keeps the books rebuildable on any machine — postings reference a
/// stable code, never a machine-local surrogate id.
/// </summary>
public static class AccountCodes
{
    // ------------------------------------------------------------ Assets
    public const string CashInHand = "1010";
    /// <summary>
    /// The codes are stable strings that postings reference, so changing a value here detaches
    /// every journal line already posted under the old code.
    /// </summary>
    public const string BankAccount = "1020";
    public const string AccountsReceivable = "1100";
    public const string InventoryAsset = "1200";
    /// <summary>
    /// Input GST is tracked as assets, one account per component, so CGST, SGST, IGST and cess
    /// credits stay separately reportable.
    /// </summary>
    public const string InputCgst = "1310";
    public const string InputSgst = "1320";
    public const string InputIgst = "1330";
    public const string InputCess = "1340";

    // -------------------------------------------------------- Liabilities
    public const string AccountsPayable = "2010";
    /// <summary>
    /// Output GST accounts are liabilities, matched one to one with the input accounts above, so
    /// tax payable can be computed per component.
    /// </summary>
    public const string OutputCgst = "2110";
    public const string OutputSgst = "2120";
    public const string OutputIgst = "2130";
    public const string OutputCess = "2140";
    /// <summary>
    /// US sales-tax payable. A single account, not an OutputCGST/SGST pair —
    /// a US state is remitted to as ONE tax amount, never a central/state split.
    /// Deliberately does not reuse the GST slots above: those feed the GSTR-3B
    /// outward-supply buckets, and crediting a US sales tax into them on a hybrid
    /// Indian/US install would silently corrupt the *Indian* GST filing.
    /// </summary>
    public const string SalesTaxPayable = "2150";

    // -------------------------------------------------------------- Equity
    public const string OwnersCapital = "3010";
    /// <summary>
    /// The first digit groups the chart: 1 assets, 2 liabilities, 3 equity, 4 revenue, 5 expenses.
    /// </summary>
    public const string RetainedEarnings = "3020";
    /// <summary>
    /// Opening balances are posted against this account so the opening journal still balances
    /// before the real capital split is known.
    /// </summary>
    public const string OpeningBalanceEquity = "3090";

    // ------------------------------------------------------------ Revenue
    public const string SalesRevenue = "4010";
    public const string OtherIncome = "4020";

    // ------------------------------------------------------------ Expenses
    public const string CostOfGoodsSold = "5010";
    public const string PurchaseFreight = "5020";
    public const string OperatingExpenses = "5100";
    public const string InventoryWriteOff = "5200";
    /// <summary>
    /// Receives the difference between an exact invoice total and its rounded total, keeping the
    /// journal balanced after rounding.
    /// </summary>
    public const string RoundOff = "5900";
}
