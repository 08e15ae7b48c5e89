/*
 * Tests the backup and import services end to end. Encrypted local backups are covered through
 * creation, history, restore and passphrase checks, along with retention and the stored passphrase
 * used for backup on exit. Product imports are covered from plain CSV, vendor-mapped CSV and Tally
 * XML. Every test builds its own app with one business through TestApp.WithBusinessAsync and
 * disposes it at the end, and its files go under app.Root. Services come from app.Get, and a
 * context resolved after a save or import is used to read back what was persisted.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using LannoLin.Infrastructure.Backup;
using LannoLin.Infrastructure.Migration;
using Xunit;

namespace LannoLin.Tests;

public sealed class BackupAndImportTests
{
    /// <summary>
    /// Long enough to pass the strength check that refuses "short" with BKP_WEAK_KEY.
    /// </summary>
    private const string Pass = "correct horse 9";

    private static string BackupDir(TestApp app) => Path.Combine(app.Root, "Backups");

    private static Task<int> ProductCountAsync(TestApp app) => app.Get<IEllaVanDbContext>().Products.CountAsync();

    /// <summary>
    /// Creates a goods product with the given SKU under the test business's default branch,
    /// warehouse and financial year, using the first unit of measure. The tests rely only on the
    /// product existing with that SKU.
    /// </summary>
    private static Task<Product> AddProductAsync(TestApp app, string sku) => app.Get<IProductService>().CreateProductAsync(new(
        app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id, "Item " + sku, sku, "",
        ProductType.Goods, app.Get<IEllaVanDbContext>().UnitsOfMeasure.First().Id, "1006", 5m, 0m, 10m, 12m, 11m, 13m, false, 1m, true, false, false));

    /// <summary>
    /// Runs the generic CSV import against the same business, branch, warehouse and year ids that
    /// the other helpers use.
    /// </summary>
    private static Task<CsvImportResult> ImportCsvAsync(TestApp app, string path) => app.Get<ICsvProductImportService>().ImportProductsAsync(
        app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id, path);

    /// <summary>
    /// Also used with empty text just to create a file that is then overwritten with raw bytes.
    /// </summary>
    private static string WriteFile(TestApp app, string name, string text)
    {
        var path = Path.Combine(app.Root, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task EncryptedBackupIsWrittenAndListedAndAShortPassphraseIsRefused()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var backups = app.Get<IBackupService>();
        // The weak passphrase is refused before anything is written, so the backup folder must not
        // even be created.
        var weak = await Assert.ThrowsAsync<DomainException>(() => backups.CreateLocalEncryptedBackupAsync(app.DbPath, BackupDir(app), "short"));
        Assert.Equal("BKP_WEAK_KEY", weak.Code);
        Assert.False(Directory.Exists(BackupDir(app)));

        var record = await backups.CreateLocalEncryptedBackupAsync(app.DbPath, BackupDir(app), Pass, app.Ctx.Business.Id);
        Assert.EndsWith(".rsbkp", record.FileName);
        Assert.True(File.Exists(record.LocalPath));
        // The file must begin with this 6-byte ASCII marker.
        Assert.Equal("RSBNX1", Encoding.ASCII.GetString(File.ReadAllBytes(record.LocalPath!), 0, 6));
        var listed = Assert.Single(await app.Get<IBackupService>().GetBackupHistoryAsync());
        // The single history entry must match the written file, and its recorded size must equal
        // the file's length on disk.
        Assert.Equal((record.FileName, BackupProviderType.Local, true, "Completed"), (listed.FileName, listed.ProviderType, listed.IsEncrypted, listed.Status));
        Assert.Equal(new FileInfo(record.LocalPath!).Length, listed.SizeBytes);
    }

    [Fact]
    public async Task RestoreBringsBackTheBackedUpDataAndRefusesWrongPassphraseOrDamagedFile()
    {
        await using var app = await TestApp.WithBusinessAsync();
        // The backup is taken before LATE-1 is added, so the backup holds 0 products while the
        // live database holds 1. The later restore should bring the count back to 0.
        var record = await app.Get<IBackupService>().CreateLocalEncryptedBackupAsync(app.DbPath, BackupDir(app), Pass, app.Ctx.Business.Id);
        await AddProductAsync(app, "LATE-1");
        Assert.Equal(1, await ProductCountAsync(app));

        var damaged = WriteFile(app, "damaged.rsbkp", "");
        var bytes = File.ReadAllBytes(record.LocalPath!);
        // Flipping every bit of the last byte leaves the start of the file intact. The file is
        // still recognised as a backup but fails to decrypt.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(damaged, bytes);
        // One hundred 'x' characters lack the marker, so this case must fail as BKP_INVALID_FORMAT
        // rather than as a decryption failure.
        var notBackup = WriteFile(app, "notes.rsbkp", new string('x', 100));
        foreach (var (file, pass, code) in new[] { (record.LocalPath!, "wrong passphrase", "BKP_DECRYPT_FAILED"), (damaged, Pass, "BKP_DECRYPT_FAILED"), (notBackup, Pass, "BKP_INVALID_FORMAT") })
        {
            var ex = await Assert.ThrowsAsync<DomainException>(() => app.Get<IBackupService>().RestoreLocalEncryptedBackupAsync(file, app.DbPath, pass));
            Assert.Equal(code, ex.Code);
        }
        // Failed restores must leave the live data unchanged and must not create a pre_restore
        // safety copy.
        Assert.Equal(1, await ProductCountAsync(app));
        Assert.Empty(Directory.GetFiles(app.Root, "*.pre_restore_*"));

        await app.Get<IBackupService>().RestoreLocalEncryptedBackupAsync(record.LocalPath!, app.DbPath, Pass);
        // A successful restore replaces the live data with the backup's, so the product added
        // after the backup is gone.
        Assert.Equal(0, await ProductCountAsync(app));
        // The restore leaves exactly one safety copy of the old database. Pooling=False makes
        // Microsoft.Data.Sqlite release the file when the connection is disposed.
        using var safety = new SqliteConnection($"Data Source={Assert.Single(Directory.GetFiles(app.Root, "lannolin.db.pre_restore_*.bak"))};Pooling=False");
        safety.Open();
        using var count = safety.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM Products";
        // The safety copy still holds the one product; SQLite's COUNT comes back as a long, hence
        // 1L.
        Assert.Equal(1L, count.ExecuteScalar());
    }

    [Fact]
    public async Task AutoBackupOnExitReadsTheStoredPassphraseAndBacksUp()
    {
        await using var app = await TestApp.WithBusinessAsync();
        // As BackupAndMigrationViewModel.SaveAutoBackupAsync stores it.
        var db = app.Get<IEllaVanDbContext>();
        db.AppSettings.Add(new AppSetting { Key = "Backup.AutoOnExit", Value = true.ToString() });
        // The passphrase is protected, base64-encoded and stored next to the on-exit flag.
        db.AppSettings.Add(new AppSetting { Key = "Backup.ProtectedPassphrase", Value = Convert.ToBase64String(app.Get<IBackupRetentionService>().ProtectOAuthToken(Pass)) });
        await db.SaveChangesAsync();

        // As App.OnExit reads it back.
        db = app.Get<IEllaVanDbContext>();
        var auto = db.AppSettings.FirstOrDefault(s => s.Key == "Backup.AutoOnExit")?.Value;
        var stored = db.AppSettings.FirstOrDefault(s => s.Key == "Backup.ProtectedPassphrase")?.Value;
        // The flag was stored as bool.ToString(), so it must parse back to true.
        Assert.True(bool.TryParse(auto, out var enabled) && enabled);
        var pass = app.Get<IBackupRetentionService>().UnprotectOAuthToken(Convert.FromBase64String(stored!));
        Assert.Equal(Pass, pass);
        Assert.Equal(Pass, Encoding.UTF8.GetString(Convert.FromBase64String(stored!))); // off Windows: the plain fallback
        // The call blocks, so the backup is finished before the folder and history are checked.
        app.Get<IBackupService>().CreateLocalEncryptedBackupAsync(app.DbPath, BackupDir(app), pass).GetAwaiter().GetResult();

        Assert.Single(Directory.GetFiles(BackupDir(app), "*.rsbkp"));
        Assert.Single(await app.Get<IBackupService>().GetBackupHistoryAsync());
    }

    [Fact]
    public async Task RetentionRemovesOnlyBackupsOlderThanTheWindow()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var record = await app.Get<IBackupService>().CreateLocalEncryptedBackupAsync(app.DbPath, BackupDir(app), Pass, app.Ctx.Business.Id);
        var retention = app.Get<IBackupRetentionService>();
        // A fresh backup lies inside a 30-day window, so nothing is removed.
        Assert.Equal(0, await retention.EnforceLocalRetentionAsync(30));

        var db = app.Get<IEllaVanDbContext>();
        (await db.BackupHistories.SingleAsync()).BackupDateUtc = DateTime.UtcNow.AddDays(-40);
        await db.SaveChangesAsync();
        // A window of 0 purges nothing, even for the 40-day-old backup, and its file stays.
        Assert.Equal(0, await app.Get<IBackupRetentionService>().EnforceLocalRetentionAsync(0));
        Assert.True(File.Exists(record.LocalPath));

        // With a 30-day window the 40-day-old backup is removed and its file deleted. The history
        // entry is kept, marked ExpiredAndPurged.
        Assert.Equal(1, await app.Get<IBackupRetentionService>().EnforceLocalRetentionAsync(30));
        Assert.False(File.Exists(record.LocalPath));
        Assert.Equal("ExpiredAndPurged", (await app.Get<IBackupService>().GetBackupHistoryAsync()).Single().Status);
    }

    [Fact]
    public async Task CsvImportPutsEachColumnInItsFieldReportsBadRowsAndLogsTheJob()
    {
        await using var app = await TestApp.WithBusinessAsync();
        // Numbering counts the header as row 1, so "Broken row" is row 3. "soap-1" repeats
        // "SOAP-1" once SKUs are upper-cased, just as "rice-5" is stored as "RICE-5". The expected
        // result is 4 rows, 2 imported, 1 duplicate and 1 error.
        var path = WriteFile(app, "products.csv", """
            Name,SKU,Category,HSN,Purchase,Retail,MRP,Opening,GST
            Basmati Rice,rice-5,Grocery,1006,400,450,480,12,5
            Broken row,only-three
            Soap,SOAP-1,Care,3401,20,25,28,0,18
            Soap again,soap-1,Care,3401,20,25,28,0,18
            """);
        var result = await ImportCsvAsync(app, path);
        Assert.Equal((4, 2, 1), (result.TotalRows, result.ImportedCount, result.SkippedDuplicates));
        Assert.Equal("Row 3: Expected at least 7 columns.", Assert.Single(result.Errors));

        var rice = await app.Get<IEllaVanDbContext>().Products.SingleAsync(p => p.Sku == "RICE-5");
        // Purchase, Retail, MRP and GST land in PurchasePrice, SellingPrice, Mrp and
        // GstRatePercent.
        Assert.Equal(("Basmati Rice", "1006", 400m, 450m, 480m, 5m), (rice.Name, rice.HsnSacCode, rice.PurchasePrice, rice.SellingPrice, rice.Mrp, rice.GstRatePercent));
        var stock = await app.Get<IProductService>().SearchProductsAsync(app.Ctx.Business.Id, app.Ctx.DefaultWarehouse.Id, "RICE-5");
        // The Opening column (12) becomes stock on hand in the default warehouse.
        Assert.Equal(12m, Assert.Single(stock).StockOnHand);

        var job = await app.Get<IEllaVanDbContext>().MigrationJobs.SingleAsync();
        // FailedRecords is 1, although one row was broken and another was a duplicate.
        Assert.Equal(("GenericCSV", "CompletedWithWarnings", 4, 2, 1), (job.SourceSystem, job.Status, job.TotalRecords, job.ImportedRecords, job.FailedRecords));
    }

    [Fact]
    public async Task VendorMappedPreviewWritesNothingAndCommitImportsThroughThePreset()
    {
        await using var app = await TestApp.WithBusinessAsync();
        await AddProductAsync(app, "OLD-1");
        var marg = PresetMappingProfiles.All.Single(p => p.SourceVendor == "Marg");
        // "old-1" repeats the existing OLD-1, and the nameless row (row 4 with the header as row
        // 1) lacks a name. MRP is empty for sugar, and its GST is written as "5%".
        var path = WriteFile(app, "marg.csv", """
            Product Name,Code,Barcode,HSN,GST%,P.Rate,S.Rate,MRP,Stock
            Sugar 1 kg,sug-1,8901234567890,1701,5%,40,45,,30
            Old item,old-1,,,,,,,
            ,nameless,,,,,,,
            """);
        var mapper = app.Get<IMappedMigrationService>();
        var preview = await mapper.PreviewCsvWithMappingAsync(app.Ctx.Business.Id, path, marg);
        // Of 3 rows, only sugar is valid; old-1 counts as a duplicate SKU.
        Assert.Equal((3, 1, 1), (preview.TotalRows, preview.ValidRows, preview.DuplicateSkus));
        Assert.Equal("Row 4: Missing Name or SKU.", Assert.Single(preview.ValidationWarnings));
        // Preview must write nothing: still only OLD-1, and no migration job.
        Assert.Equal(1, await ProductCountAsync(app));
        Assert.Empty(app.Get<IEllaVanDbContext>().MigrationJobs);

        var result = await mapper.CommitCsvWithMappingAsync(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id, path, marg);
        // Commit imports sugar, skips old-1 and reports the nameless row as an error.
        Assert.Equal((1, 1, 1), (result.ImportedCount, result.SkippedDuplicates, result.Errors.Count));
        var db = app.Get<IEllaVanDbContext>();
        var sugar = await db.Products.SingleAsync(p => p.Sku == "SUG-1");
        // "5%" is read as 5, and the empty MRP is expected to equal the selling price of 45.
        Assert.Equal(("1701", 5m, 40m, 45m, 45m), (sugar.HsnSacCode, sugar.GstRatePercent, sugar.PurchasePrice, sugar.SellingPrice, sugar.Mrp));
        // The barcode column is stored so that the product can be found by barcode.
        Assert.Equal(sugar.Id, (await app.Get<IProductService>().FindByBarcodeAsync(app.Ctx.Business.Id, "8901234567890"))?.Id);
        Assert.Equal(30m, (await app.Get<IProductService>().SearchProductsAsync(app.Ctx.Business.Id, app.Ctx.DefaultWarehouse.Id, "SUG-1")).Single().StockOnHand);
        Assert.Equal("Marg", (await db.MigrationJobs.SingleAsync()).SourceSystem);
    }

    [Fact]
    public async Task TallyXmlPreviewCountsMastersAndImportCreatesTheStockItems()
    {
        await using var app = await TestApp.WithBusinessAsync();
        // There is one ledger and two stock items. One item is named by an attribute and the other
        // by a NAME child element, and both opening balances carry unit words (" 25 Nos", "10
        // Bags", "120.00/Nos").
        var path = WriteFile(app, "tally.xml", """
            <ENVELOPE><BODY><IMPORTDATA><REQUESTDATA>
              <TALLYMESSAGE><LEDGER NAME="Cash"><PARENT>Cash-in-Hand</PARENT></LEDGER></TALLYMESSAGE>
              <TALLYMESSAGE><STOCKITEM NAME="Steel Rod 10mm x 2"><HSNCODE>7214</HSNCODE>
                <OPENINGBALANCE> 25 Nos</OPENINGBALANCE><OPENINGRATE>120.00/Nos</OPENINGRATE></STOCKITEM></TALLYMESSAGE>
              <TALLYMESSAGE><STOCKITEM><NAME>Cement Bag</NAME><OPENINGBALANCE>10 Bags</OPENINGBALANCE></STOCKITEM></TALLYMESSAGE>
            </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
            """);
        var tally = app.Get<ITallyXmlMigrationAdapter>();
        var preview = await tally.PreviewAsync(app.Ctx.Business.Id, path);
        // The preview counts stock items and ledgers separately and writes no products.
        Assert.Equal((2, 1, 0), (preview.StockItemsFound, preview.LedgersFound, preview.DuplicateSkus));
        Assert.Empty(preview.Warnings);
        Assert.Equal(0, await ProductCountAsync(app));

        var result = await tally.ImportMasterDataAsync(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id, path);
        Assert.Equal((2, 2, 0), (result.TotalRows, result.ImportedCount, result.Errors.Count));
        // The expected SKU is the name upper-cased with spaces removed and cut to its first 12
        // characters: "STEELROD10MMX2" becomes "STEELROD10MM".
        var rod = await app.Get<IEllaVanDbContext>().Products.SingleAsync(p => p.Sku == "STEELROD10MM");
        // The XML has no GST rate, yet 18 is expected, and the opening rate "120.00/Nos" gives a
        // purchase price of 120.
        Assert.Equal(("Steel Rod 10mm x 2", "7214", 18m, 120m), (rod.Name, rod.HsnSacCode, rod.GstRatePercent, rod.PurchasePrice));
        var stock = await app.Get<IProductService>().SearchProductsAsync(app.Ctx.Business.Id, app.Ctx.DefaultWarehouse.Id);
        // Opening balances become stock with the unit words dropped. The quantities are sorted so
        // that the check does not depend on search order.
        Assert.Equal([10m, 25m], stock.Select(s => s.StockOnHand).Order());
        // After the import, both stock items already exist, so a second preview reports both as
        // duplicate SKUs.
        Assert.Equal(2, (await tally.PreviewAsync(app.Ctx.Business.Id, path)).DuplicateSkus);
    }
}
