/*
 * Reads an XML accounting export and turns its STOCKITEM entries into products for one business.
 * PreviewAsync only counts STOCKITEM and LEDGER nodes and how many item names map to SKUs the
 * business already has. ImportMasterDataAsync creates a product for each new item through the
 * product service, using fixed defaults, then records a MigrationJob with its counts. Both methods
 * derive SKUs with MakeSku and compare them case-insensitively.
 */
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Migration;

public sealed record TallyImportPreview(
    int StockItemsFound,
    int LedgersFound,
    int DuplicateSkus,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Parses TallyPrime / ERP 9 XML exports, maps legacy masters to LannoLin entities.
/// </summary>
public sealed class TallyXmlMigrationAdapter : ITallyXmlMigrationAdapter
{
    private readonly IEllaVanDbContext _db;
    private readonly IProductService _productService;

    public TallyXmlMigrationAdapter(IEllaVanDbContext db, IProductService productService)
    {
        _db = db;
        _productService = productService;
    }

    public async Task<TallyImportPreview> PreviewAsync(
        Guid businessId, string xmlFilePath, CancellationToken ct = default)
    {
        // The synchronous load runs on a pool thread, and the token only stops it if it is
        // cancelled before that work starts.
        var doc = await Task.Run(() => XDocument.Load(xmlFilePath), ct);

        var stockItems = doc.Descendants("STOCKITEM").ToList();
        var ledgers = doc.Descendants("LEDGER").ToList();

        var existingSkus = await _db.Products
            .Where(p => p.BusinessId == businessId)
            .Select(p => p.Sku)
            .ToListAsync(ct);
        var existingSkuSet = existingSkus.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The name comes from the NAME attribute first, then from a NAME child element. An item
        // with no name gets a random SKU, so it almost never counts as a duplicate here, while the
        // import skips it.
        var dupes = stockItems.Count(el =>
        {
            var sku = MakeSku((string?)el.Attribute("NAME") ?? (string?)el.Element("NAME") ?? "");
            return existingSkuSet.Contains(sku);
        });

        var warnings = new List<string>();
        if (stockItems.Count == 0 && ledgers.Count == 0)
            warnings.Add("No STOCKITEM or LEDGER nodes found. Ensure Tally XML export is in TallyPrime/ERP9 XML format.");

        return new TallyImportPreview(stockItems.Count, ledgers.Count, dupes, warnings);
    }

    public async Task<CsvImportResult> ImportMasterDataAsync(
        Guid businessId, Guid branchId, Guid warehouseId, Guid financialYearId,
        string xmlFilePath, CancellationToken ct = default)
    {
        var doc = await Task.Run(() => XDocument.Load(xmlFilePath), ct);
        var stockItems = doc.Descendants("STOCKITEM").ToList();

        // FirstAsync throws when the business has no unit of measure, so the import stops before
        // any product is created. Every imported product uses this one unit.
        var defaultUnit = await _db.UnitsOfMeasure
            .FirstAsync(u => u.BusinessId == businessId, ct);

        var existingSkus = await _db.Products
            .Where(p => p.BusinessId == businessId)
            .Select(p => p.Sku)
            .ToListAsync(ct);
        var existingSkuSet = existingSkus.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var imported = 0; var duplicates = 0;
        var errors = new List<string>();

        foreach (var el in stockItems)
        {
            var name = ((string?)el.Attribute("NAME") ?? (string?)el.Element("NAME") ?? "").Trim();
            // Items with blank names are skipped without being counted as duplicates or errors.
            if (string.IsNullOrWhiteSpace(name)) continue;

            var sku = MakeSku(name);
            if (existingSkuSet.Contains(sku)) { duplicates++; continue; }

            try
            {
                var hsn = ((string?)el.Element("HSNCODE") ?? "").Trim();
                var openingQty = ParseTallyDecimal((string?)el.Element("OPENINGBALANCE"));
                var purchRate = ParseTallyDecimal((string?)el.Element("OPENINGRATE"));

                // Each product gets the opening rate as its purchase, wholesale and selling price
                // and its MRP. It also gets an 18% GST rate, no cess and a minimum stock level of
                // 5, and the opening quantity is clamped at zero.
                await _productService.CreateProductAsync(new CreateProductRequest(
                    BusinessId: businessId,
                    BranchId: branchId,
                    WarehouseId: warehouseId,
                    FinancialYearId: financialYearId,
                    Name: name,
                    Sku: sku,
                    PrimaryBarcode: null,
                    ProductType: ProductType.Goods,
                    BaseUnitId: defaultUnit.Id,
                    HsnSacCode: string.IsNullOrWhiteSpace(hsn) ? null : hsn,
                    GstRatePercent: 18m,
                    CessRatePercent: 0m,
                    PurchasePrice: purchRate,
                    WholesalePrice: purchRate,
                    SellingPrice: purchRate,
                    Mrp: purchRate,
                    TrackBatches: false,
                    MinimumStockLevel: 5m,
                    OpeningStockQty: Math.Max(0m, openingQty),
                    IsTaxInclusive: false,
                    TrackStock: true,
                    TrackExpiry: false
                ), ct);

                existingSkuSet.Add(sku);
                imported++;
            }
            catch (Exception ex)
            {
                // A failing item is recorded as "name: message", and the loop goes on with the
                // next item.
                errors.Add($"{name}: {ex.Message}");
            }
        }

        // TotalRecords counts every STOCKITEM, including blank-name items that were neither
        // imported nor counted. Duplicates alone still give a "Completed" status.
        _db.MigrationJobs.Add(new MigrationJob
        {
            BusinessId = businessId,
            SourceSystem = "TallyXML",
            MigrationScope = "MasterDataAndOpeningStock",
            Status = errors.Count == 0 ? "Completed" : "CompletedWithWarnings",
            CompletedAtUtc = DateTime.UtcNow,
            TotalRecords = stockItems.Count,
            ImportedRecords = imported,
            FailedRecords = errors.Count,
            SummaryReport = $"Tally XML Master Import — Imported: {imported}, Duplicates: {duplicates}, Errors: {errors.Count}"
        });
        await _db.SaveChangesAsync(ct);

        return new CsvImportResult(stockItems.Count, imported, duplicates, errors);
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cases them and cuts the result to 12 characters, so
    /// "Red Pen 0.5mm" gives "REDPEN05MM". A name with no letters or digits gets the first 8 hex
    /// digits of a new Guid instead, which differ on every call.
    /// </summary>
    private static string MakeSku(string name)
    {
        var sku = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return (sku.Length > 12 ? sku[..12] : sku) is { Length: > 0 } s ? s
            : Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    }

    /// <summary>
    /// Reads the first token before a space or '/', so "25 Nos" gives 25 and "120.00/Nos" gives 120.
    /// Blank or unparsable input gives 0, and the sign is dropped, so "-10" gives 10.
    /// </summary>
    private static decimal ParseTallyDecimal(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0m;
        var part = raw.Trim().Split([' ', '/'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return decimal.TryParse(part, out var val) ? Math.Abs(val) : 0m;
    }
}
