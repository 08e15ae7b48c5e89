/*
 * Imports products from a comma-separated file into one business and records the run as a
 * MigrationJob. Each data row becomes a CreateProductRequest for the product service. Existing
 * SKUs are loaded once into a case-insensitive set, and the set grows as rows import, so a SKU
 * already in the database or earlier in the file counts as a duplicate, not an error. Bad rows and
 * product-service exceptions become messages instead of stopping the loop.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Migration;

/// <summary>
/// TotalRows counts every line after the header, blank ones included; Errors holds one message per
/// rejected or failed row.
/// </summary>
public sealed record CsvImportResult(int TotalRows, int ImportedCount, int SkippedDuplicates, IReadOnlyList<string> Errors);

public sealed class CsvProductImportService : ICsvProductImportService
{
    private readonly IEllaVanDbContext _db;
    private readonly IProductService _productService;

    public CsvProductImportService(IEllaVanDbContext db, IProductService productService)
    {
        _db = db;
        _productService = productService;
    }

    public async Task<CsvImportResult> ImportProductsAsync(Guid businessId, Guid branchId, Guid warehouseId, Guid financialYearId, string csvFilePath, CancellationToken ct = default)
    {
        var lines = await File.ReadAllLinesAsync(csvFilePath, ct);
        // A file with no lines, or only a header, returns early with zero counts and writes no
        // MigrationJob.
        if (lines.Length <= 1) return new CsvImportResult(0, 0, 0, new[] { "CSV file is empty or has only a header row." });

        // Default unit
        var defaultUnit = await _db.UnitsOfMeasure.FirstAsync(u => u.BusinessId == businessId, ct);
        
        // Preload existing SKUs to check duplicates
        var existingSkus = await _db.Products
            .Where(p => p.BusinessId == businessId)
            .Select(p => p.Sku)
            .ToListAsync(ct);
        // Incoming SKUs are upper-cased and this comparer also ignores case, so a stored "abc-1"
        // blocks an incoming "ABC-1".
        var existingSkuSet = existingSkus.ToHashSet(StringComparer.OrdinalIgnoreCase);

        int imported = 0;
        int duplicates = 0;
        var errors = new List<string>();

        // Header is row 0. Start from 1.
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Very basic CSV parse (doesn't handle quotes or internal commas)
            var parts = line.Split(',');
            if (parts.Length < 7)
            {
                // i is zero-based with the header at 0, so i + 1 is the file's own line number;
                // the first data row reports as Row 2.
                errors.Add($"Row {i + 1}: Expected at least 7 columns.");
                continue;
            }

            var name = parts[0].Trim();
            var sku = parts[1].Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(sku))
            {
                errors.Add($"Row {i + 1}: Name and SKU are required.");
                continue;
            }

            if (existingSkuSet.Contains(sku))
            {
                duplicates++;
                continue;
            }

            try
            {
                var category = parts[2].Trim();
                var hsn = parts[3].Trim();

                // A price column that fails to parse becomes 0 instead of rejecting the row, and
                // parsing follows the current culture's number format.
                var purchasePrice = decimal.TryParse(parts[4], out var pp) ? pp : 0m;
                var retailPrice = decimal.TryParse(parts[5], out var rp) ? rp : 0m;
                var mrp = decimal.TryParse(parts[6], out var m) ? m : 0m;
                // The eighth and ninth columns are optional and fall back to 0 when absent or
                // unparsable.
                var opening = parts.Length > 7 && decimal.TryParse(parts[7], out var op) ? op : 0m;
                var gst = parts.Length > 8 && decimal.TryParse(parts[8], out var gp) ? gp : 0m;

                await _productService.CreateProductAsync(new CreateProductRequest
                (
                    businessId, branchId, warehouseId, financialYearId,
                    name, sku,
                    string.Empty,
                    ProductType.Goods,
                    defaultUnit.Id,
                    string.IsNullOrWhiteSpace(hsn) ? null : hsn,
                    gst,
                    0m,
                    purchasePrice,
                    retailPrice,
                    mrp,
                    mrp,
                    false, 5m, true,
                    false, false,
                    opening,
                    null, null, false
                ), ct);

                // The SKU is added only after a successful create, so a later repeat counts as a
                // duplicate while a failed row leaves its SKU free further down.
                existingSkuSet.Add(sku);
                imported++;
            }
            catch (Exception ex)
            {
                // Any exception becomes a per-row message and the loop continues with the next
                // row.
                errors.Add($"Row {i + 1} ({sku}): {ex.Message}");
            }
        }

        // Log to migration job history
        _db.MigrationJobs.Add(new MigrationJob
        {
            BusinessId = businessId,
            SourceSystem = "GenericCSV",
            MigrationScope = "MasterDataAndOpeningStock",
            Status = errors.Count == 0 ? "Completed" : "CompletedWithWarnings",
            CompletedAtUtc = DateTime.UtcNow,
            TotalRecords = lines.Length - 1,
            ImportedRecords = imported,
            FailedRecords = errors.Count,
            SummaryReport = $"Imported: {imported}, Duplicates skipped: {duplicates}, Errors: {errors.Count}"
        });

        await _db.SaveChangesAsync(ct);

        return new CsvImportResult(lines.Length - 1, imported, duplicates, errors);
    }
}
