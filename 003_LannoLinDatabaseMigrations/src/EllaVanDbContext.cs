/*
 * Entity Framework Core context for the application's database and the concrete IEllaVanDbContext.
 * Each DbSet property returns this context's set for its entity type, and declaring it here makes
 * that type part of the model EF builds. Callers can open a transaction through
 * BeginTransactionAsync without reaching into Database. The model adds one explicit rule, a unique
 * index on settings; the rest comes from EF conventions and the entity classes themselves.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Entities;

namespace LannoLin.Database;

public sealed class EllaVanDbContext : DbContext, IEllaVanDbContext
{
    /// <summary>
    /// Options come from dependency injection, where AddEllaVanDatabase registers this context with
    /// SQLite at the given file path.
    /// </summary>
    public EllaVanDbContext(DbContextOptions<EllaVanDbContext> options) : base(options) { }

    /// <summary>
    /// Expression-bodied, so each read calls Set&lt;T&gt;() on this context instead of keeping a
    /// stored set.
    /// </summary>
    public DbSet<Business> Businesses => Set<Business>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<FinancialYear> FinancialYears => Set<FinancialYear>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<AppNotification> AppNotifications => Set<AppNotification>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<User> Users => Set<User>();
    public DbSet<UserSession> UserSessions => Set<UserSession>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<UnitOfMeasure> UnitsOfMeasure => Set<UnitOfMeasure>();
    public DbSet<HsnMaster> HsnMasters => Set<HsnMaster>();
    public DbSet<TaxRate> TaxRates => Set<TaxRate>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<ProductUnitConversion> ProductUnitConversions => Set<ProductUnitConversion>();
    public DbSet<StockBatch> StockBatches => Set<StockBatch>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<StockBalance> StockBalances => Set<StockBalance>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseItem> PurchaseItems => Set<PurchaseItem>();
    public DbSet<PurchasePayment> PurchasePayments => Set<PurchasePayment>();
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
    public DbSet<SalesItem> SalesItems => Set<SalesItem>();
    public DbSet<SalesPayment> SalesPayments => Set<SalesPayment>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalEntryLine> JournalEntryLines => Set<JournalEntryLine>();
    public DbSet<BankAccount> BankAccounts => Set<BankAccount>();
    public DbSet<BackupHistory> BackupHistories => Set<BackupHistory>();
    public DbSet<MigrationJob> MigrationJobs => Set<MigrationJob>();
    public DbSet<LicenseState> LicenseStates => Set<LicenseState>();
    public DbSet<SalesTaxJurisdiction> SalesTaxJurisdictions => Set<SalesTaxJurisdiction>();

    /// <summary>
    /// The transaction belongs to this context instance; commands it runs enlist in it until it is
    /// committed or rolled back.
    /// </summary>
    public Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
        => Database.BeginTransactionAsync(cancellationToken);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // At most one row per business and key; the index also serves lookups by that pair.
        modelBuilder.Entity<AppSetting>().HasIndex(s => new { s.BusinessId, s.Key }).IsUnique();
    }
}
