/*
 * Imports products from a CSV file through a column mapping profile, in two steps. The preview
 * only counts new and duplicate SKUs. The commit creates each new product through the product
 * service, then records and saves a MigrationJob summary. Both steps read the whole file, split
 * lines on commas and resolve mapped column names through a case-insensitive header index. SKUs
 * are upper-cased and checked against the business's existing SKUs, ignoring case.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Migration;

public sealed class MappedMigrationService : IMappedMigrationService
{
    private readonly IEllaVanDbContext _db;
    private readonly IProductService _productService;

    public MappedMigrationService(IEllaVanDbContext db, IProductService productService)
    {
        _db = db;
        _productService = productService;
    }

    /// <summary>
    /// Reads the file and counts rows without writing anything. Problems with columns or rows
    /// become warnings instead of stopping the preview.
    /// </summary>
    public async Task<MappedImportPreview> PreviewCsvWithMappingAsync(Guid businessId, string csvFilePath, ColumnMappingProfile mapping, CancellationToken ct = default)
    {
        var lines = await File.ReadAllLinesAsync(csvFilePath, ct);
        // An empty file or a file with only a header line has no data rows.
        if (lines.Length <= 1)
            return new MappedImportPreview(0, 0, 0, Array.Empty<string>(), new[] { "File is empty or has no data rows." });

        // Headers are trimmed and stripped of quotes so they can match the column names in the
        // mapping profile.
        var headers = lines[0].Split(',').Select(h => h.Trim().Trim('"')).ToList();
        var index = BuildHeaderIndex(headers);
        var warnings = new List<string>();

        // A missing mapped column does not stop the preview. GetVal then returns empty for that
        // column, so every row also gets a missing Name or SKU warning.
        if (!index.ContainsKey(mapping.NameColumn)) warnings.Add($"Mapped Name column '{mapping.NameColumn}' not found in file headers.");
        if (!index.ContainsKey(mapping.SkuColumn)) warnings.Add($"Mapped SKU column '{mapping.SkuColumn}' not found in file headers.");

        // Existing SKUs are loaded once into a case-insensitive set, so each row check happens in
        // memory.
        var existingSkus = (await _db.Products.Where(p => p.BusinessId == businessId).Select(p => p.Sku).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int newCount = 0, dupCount = 0;

        for (int i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var cols = lines[i].Split(',');

            var name = GetVal(cols, index, mapping.NameColumn);
            var sku = GetVal(cols, index, mapping.SkuColumn).ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(sku))
            {
                warnings.Add($"Row {i + 1}: Missing Name or SKU.");
                continue;
            }

            if (existingSkus.Contains(sku)) dupCount++;
            else newCount++;
        }

        // The total is every line after the header, including blank lines that were skipped. For
        // example, a header plus three lines, one of them blank, gives a total of 3.
        return new MappedImportPreview(lines.Length - 1, newCount, dupCount, headers, warnings);
    }

    /// <summary>
    /// Creates a product for each valid row whose SKU is new, then adds one MigrationJob record and
    /// saves it.
    /// </summary>
    public async Task<CsvImportResult> CommitCsvWithMappingAsync(Guid businessId, Guid branchId, Guid warehouseId, Guid financialYearId, string csvFilePath, ColumnMappingProfile mapping, CancellationToken ct = default)
    {
        var lines = await File.ReadAllLinesAsync(csvFilePath, ct);
        if (lines.Length <= 1) return new CsvImportResult(0, 0, 0, new[] { "CSV file is empty." });

        var headers = lines[0].Split(',').Select(h => h.Trim().Trim('"')).ToList();
        var index = BuildHeaderIndex(headers);

        // Every imported product gets the business's first unit of measure. FirstAsync throws when
        // the business has none, which ends the import before any row is processed.
        var defaultUnit = await _db.UnitsOfMeasure.FirstAsync(u => u.BusinessId == businessId, ct);
        var existingSkus = (await _db.Products.Where(p => p.BusinessId == businessId).Select(p => p.Sku).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        int imported = 0, dupes = 0;
        var errors = new List<string>();

        for (int i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var cols = lines[i].Split(',');

            var name = GetVal(cols, index, mapping.NameColumn);
            var sku = GetVal(cols, index, mapping.SkuColumn).ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(sku))
            {
                errors.Add($"Row {i + 1}: Name and SKU are required.");
                continue;
            }

            if (existingSkus.Contains(sku)) { dupes++; continue; }

            try
            {
                // ParseDecimal strips "%", so "18%" becomes 18. A blank or unparseable value
                // becomes 0.
                var gst = ParseDecimal(GetVal(cols, index, mapping.GstRateColumn));
                var purchase = ParseDecimal(GetVal(cols, index, mapping.PurchasePriceColumn));
                var sell = ParseDecimal(GetVal(cols, index, mapping.SellingPriceColumn));
                var mrp = ParseDecimal(GetVal(cols, index, mapping.MrpColumn));
                // A missing or zero MRP takes the selling price. For example, an empty MRP with a
                // selling price of 120 gives an MRP of 120.
                if (mrp <= 0) mrp = sell;

                var opening = ParseDecimal(GetVal(cols, index, mapping.OpeningStockColumn));
                var barcode = NullIfEmpty(GetVal(cols, index, mapping.BarcodeColumn));
                var hsn = NullIfEmpty(GetVal(cols, index, mapping.HsnColumn));

                // Arguments are positional in CreateProductRequest order. The literal values are
                // the same for every imported row, and the selling price fills two slots.
                await _productService.CreateProductAsync(new CreateProductRequest(
                    businessId, branchId, warehouseId, financialYearId, name, sku, barcode, ProductType.Goods, defaultUnit.Id,
                    hsn, gst, 0, purchase, sell, sell, mrp, false, 5, true, false, false, opening), ct);

                // The SKU is added only after a successful create, so later rows in the same file
                // with that SKU count as duplicates.
                existingSkus.Add(sku);
                imported++;
            }
            catch (Exception ex)
            {
                errors.Add($"Row {i + 1} ({sku}): {ex.Message}");
            }
        }

        // Duplicates do not affect the status. Errors, including rows without a Name or SKU, set
        // CompletedWithWarnings and are counted as FailedRecords.
        _db.MigrationJobs.Add(new MigrationJob
        {
            BusinessId = businessId,
            SourceSystem = mapping.SourceVendor,
            MigrationScope = "MasterDataAndOpeningStock",
            Status = errors.Count == 0 ? "Completed" : "CompletedWithWarnings",
            CompletedAtUtc = DateTime.UtcNow,
            TotalRecords = lines.Length - 1,
            ImportedRecords = imported,
            FailedRecords = errors.Count,
            SummaryReport = $"{mapping.ProfileName}: Imported={imported}, Duplicates={dupes}, Errors={errors.Count}"
        });

        await _db.SaveChangesAsync(ct);
        return new CsvImportResult(lines.Length - 1, imported, dupes, errors);
    }

    /// <summary>
    /// When a header name appears more than once, the first position wins. For example, the headers
    /// "Sku,Name,SKU" map sku to position 0.
    /// </summary>
    private static Dictionary<string, int> BuildHeaderIndex(IReadOnlyList<string> headers)
    {
        var idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headers.Count; i++) if (!idx.ContainsKey(headers[i])) idx[headers[i]] = i;
        return idx;
    }

    /// <summary>
    /// Returns an empty string for a blank mapping name, an unknown column, or a row too short to
    /// reach the column. This lets optional mapped columns stay unset.
    /// </summary>
    private static string GetVal(string[] cols, Dictionary<string, int> index, string colName)
    {
        if (string.IsNullOrWhiteSpace(colName) || !index.TryGetValue(colName, out var pos) || pos >= cols.Length) return string.Empty;
        return cols[pos].Trim().Trim('"');
    }

    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;
    /// <summary>
    /// decimal.TryParse uses the current culture, so the decimal separator follows the machine's
    /// settings.
    /// </summary>
    private static decimal ParseDecimal(string raw) => decimal.TryParse(raw.Replace("%", "").Trim(), out var val) ? val : 0m;
}
