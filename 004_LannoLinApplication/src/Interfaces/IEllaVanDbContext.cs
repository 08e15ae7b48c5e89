using LannoLin.Domain.Entities;

namespace LannoLin.Application.Interfaces;

/// <summary>
/// Abstraction over the EF Core context so the Application layer's engines and
/// services depend on a contract (and stay testable/swappable), not on
/// Infrastructure's concrete DbContext. Exists to keep the layer graph
/// one-directional: Infrastructure -> Application -> Domain.
/// </summary>
public interface IEllaVanDbContext
{
    /// <summary>
    /// Every set needed by the Application layer must be declared on this interface, since services
    /// cannot reach the concrete context.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<Business> Businesses { get; }
    Microsoft.EntityFrameworkCore.DbSet<Branch> Branches { get; }
    Microsoft.EntityFrameworkCore.DbSet<Warehouse> Warehouses { get; }
    Microsoft.EntityFrameworkCore.DbSet<FinancialYear> FinancialYears { get; }
    Microsoft.EntityFrameworkCore.DbSet<AppSetting> AppSettings { get; }
    Microsoft.EntityFrameworkCore.DbSet<AppNotification> AppNotifications { get; }

    /// <summary>
    /// Roles, permissions and their join table back the permission checks in IAuthorizationService.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<Role> Roles { get; }
    Microsoft.EntityFrameworkCore.DbSet<Permission> Permissions { get; }
    Microsoft.EntityFrameworkCore.DbSet<RolePermission> RolePermissions { get; }
    Microsoft.EntityFrameworkCore.DbSet<User> Users { get; }
    Microsoft.EntityFrameworkCore.DbSet<UserSession> UserSessions { get; }
    Microsoft.EntityFrameworkCore.DbSet<AuditLog> AuditLogs { get; }

    /// <summary>
    /// Product master data and stock tables; StockMovements is the signed ledger that StockBalances
    /// must always equal in sum.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<Category> Categories { get; }
    Microsoft.EntityFrameworkCore.DbSet<Brand> Brands { get; }
    Microsoft.EntityFrameworkCore.DbSet<UnitOfMeasure> UnitsOfMeasure { get; }
    Microsoft.EntityFrameworkCore.DbSet<HsnMaster> HsnMasters { get; }
    Microsoft.EntityFrameworkCore.DbSet<TaxRate> TaxRates { get; }
    Microsoft.EntityFrameworkCore.DbSet<Product> Products { get; }
    Microsoft.EntityFrameworkCore.DbSet<ProductBarcode> ProductBarcodes { get; }
    Microsoft.EntityFrameworkCore.DbSet<ProductUnitConversion> ProductUnitConversions { get; }
    /// <summary>
    /// Batches carry expiry for FEFO allocation and quarantine.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<StockBatch> StockBatches { get; }
    Microsoft.EntityFrameworkCore.DbSet<StockMovement> StockMovements { get; }
    Microsoft.EntityFrameworkCore.DbSet<StockBalance> StockBalances { get; }

    /// <summary>
    /// Invoices, their item lines and the payments recorded at save time live in separate sets per
    /// flow.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<Customer> Customers { get; }
    Microsoft.EntityFrameworkCore.DbSet<Supplier> Suppliers { get; }
    Microsoft.EntityFrameworkCore.DbSet<PurchaseInvoice> PurchaseInvoices { get; }
    Microsoft.EntityFrameworkCore.DbSet<PurchaseItem> PurchaseItems { get; }
    Microsoft.EntityFrameworkCore.DbSet<PurchasePayment> PurchasePayments { get; }
    Microsoft.EntityFrameworkCore.DbSet<SalesInvoice> SalesInvoices { get; }
    Microsoft.EntityFrameworkCore.DbSet<SalesItem> SalesItems { get; }
    Microsoft.EntityFrameworkCore.DbSet<SalesPayment> SalesPayments { get; }

    /// <summary>
    /// Journal lines reference accounts by stable code from AccountCodes.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<Account> Accounts { get; }
    Microsoft.EntityFrameworkCore.DbSet<JournalEntry> JournalEntries { get; }
    Microsoft.EntityFrameworkCore.DbSet<JournalEntryLine> JournalEntryLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<BankAccount> BankAccounts { get; }

    /// <summary>
    /// Operational records kept alongside the business data.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<BackupHistory> BackupHistories { get; }
    Microsoft.EntityFrameworkCore.DbSet<MigrationJob> MigrationJobs { get; }
    Microsoft.EntityFrameworkCore.DbSet<LicenseState> LicenseStates { get; }

    /// <summary>
    /// Per-jurisdiction sales tax rates (US). Part of this contract because the
    /// Application layer's dependency direction is Infrastructure -> Application ->
    /// Domain, so services cannot reach the concrete context to query a
    /// DbSet that isn't declared here.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<SalesTaxJurisdiction> SalesTaxJurisdictions { get; }

    /// <summary>
    /// Returns the count of rows written.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Callers that compose several engine calls open one transaction here; RecordMovementAsync
    /// relies on the caller doing so.
    /// </summary>
    Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default);
}
