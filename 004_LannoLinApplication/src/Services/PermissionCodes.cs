/*
 * Defines the permission codes as string constants, plus a table that pairs each code with a group
 * name and a description. The constants let callers name a permission without repeating its
 * string. All carries the same codes in a form that can be enumerated, such as for display or
 * setup, with the group and description kept beside each code. Every code has the form
 * "Group.Action", and the group text stored in All always equals the part of the code before the
 * dot.
 */
namespace LannoLin.Application.Services;

/// <summary>Central catalog of permission codes.</summary>
public static class PermissionCodes
{
    public const string SalesView = "Sales.View";
    public const string SalesCreate = "Sales.Create";
    public const string SalesCancel = "Sales.Cancel";
    public const string SalesDiscount = "Sales.Discount";
    public const string SalesPriceOverride = "Sales.PriceOverride";

    public const string PurchasesView = "Purchases.View";
    public const string PurchasesCreate = "Purchases.Create";
    public const string PurchasesReturn = "Purchases.Return";

    public const string InventoryView = "Inventory.View";
    /// <summary>
    /// The "(Admin only)" notes in the descriptions of these two codes are text only; nothing here
    /// limits who may hold them.
    /// </summary>
    public const string InventoryEditProduct = "Inventory.EditProduct";
    public const string InventoryAdjust = "Inventory.Adjust";
    public const string InventoryBatchOverride = "Inventory.BatchOverride";

    public const string AccountingView = "Accounting.View";
    public const string AccountingPostVoucher = "Accounting.PostVoucher";
    /// <summary>
    /// Although this constant is listed with the accounting codes, its string is
    /// "Reports.Financial" and its group in All is "Reports", not "Accounting".
    /// </summary>
    public const string FinancialReports = "Reports.Financial";

    public const string BackupManage = "Backup.Manage";
    public const string MigrationManage = "Migration.Manage";
    public const string UsersManage = "Users.Manage";
    public const string SettingsManage = "Settings.Manage";
    public const string LicensingManage = "Licensing.Manage";

    /// <summary>
    /// Holds twenty entries, one for each constant above and in the same order. A new constant must
    /// also be added here, or it will not appear in any listing built from All.
    /// </summary>
    public static readonly (string Code, string Group, string Description)[] All =
    [
        (SalesView, "Sales", "View sales invoices"),
        (SalesCreate, "Sales", "Create and finalize sales"),
        (SalesCancel, "Sales", "Cancel or reverse finalized sales"),
        (SalesDiscount, "Sales", "Apply line or invoice discounts"),
        (SalesPriceOverride, "Sales", "Override product selling price"),
        (PurchasesView, "Purchases", "View purchase invoices"),
        (PurchasesCreate, "Purchases", "Create and finalize purchases"),
        (PurchasesReturn, "Purchases", "Create purchase returns / debit notes"),
        (InventoryView, "Inventory", "View stock and batches"),
        (InventoryEditProduct, "Inventory", "Edit product details and pricing (Admin only)"),
        (InventoryAdjust, "Inventory", "Perform stock adjustments (Admin only)"),
        (InventoryBatchOverride, "Inventory", "Override FEFO batch selection"),
        (AccountingView, "Accounting", "View ledgers and trial balance"),
        (AccountingPostVoucher, "Accounting", "Post manual journal/expense/payment vouchers"),
        (FinancialReports, "Reports", "View P&L, Balance Sheet, and GST reports"),
        (BackupManage, "Backup", "Create and restore backups"),
        (MigrationManage, "Migration", "Run data migrations"),
        (UsersManage, "Users", "Create and manage users and roles"),
        (SettingsManage, "Settings", "Modify business settings"),
        (LicensingManage, "Licensing", "Manage subscription and license")
    ];
}
