/*
 * Builds offline export files for a business and handles a reference list of HSN tax codes.
 * ExportService reads finalized tax invoices and active products through the shared database
 * context. It writes a GSTR-1 style JSON file or a product CSV to a caller-chosen path and returns
 * that path. HsnReferenceService fills the HSN master table once, only when it is empty. Its
 * search runs that seeding step first, so the first search against an empty table also populates
 * it.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Common;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>Exports for GST portal–style JSON and product CSV (offline, no APIs).</summary>
public sealed class ExportService : IExportService
{
    /// <summary>
    /// Shared database context; both export methods query it directly, while HSN totals come from
    /// the reporting service instead.
    /// </summary>
    private readonly IEllaVanDbContext _db;
    private readonly IReportingService _reporting;

    public ExportService(IEllaVanDbContext db, IReportingService reporting)
    {
        _db = db;
        _reporting = reporting;
    }

    /// <summary>
    /// GSTR-1–ready JSON (filing preparation export; verify with a chartered accountant before portal upload).
    /// </summary>
    public async Task<string> ExportGstr1JsonAsync(Guid businessId, DateOnly fromDate, DateOnly toDate,
        string outputPath, CancellationToken ct = default)
    {
        // FirstAsync throws when no business has this id, so an unknown id fails before any
        // invoice query runs.
        var business = await _db.Businesses.FirstAsync(b => b.Id == businessId, ct);
        // Only finalized tax invoices count; the date range includes both fromDate and toDate.
        // Customer and Items are eagerly loaded alongside each invoice.
        var sales = await _db.SalesInvoices.Include(s => s.Customer).Include(s => s.Items)
            .Where(s => s.BusinessId == businessId && s.Status == DocumentStatus.Finalized &&
                        s.DocumentType == SalesDocumentType.TaxInvoice &&
                        s.InvoiceDate >= fromDate && s.InvoiceDate <= toDate)
            .OrderBy(s => s.InvoiceDate)
            .ToListAsync(ct);

        // HSN-level totals come from the reporting service for the same range rather than being
        // computed from the invoice items loaded above.
        var hsnSummaries = await _reporting.GetHsnSummaryAsync(businessId, fromDate, toDate, ct);

        // Anonymous object whose property names become the JSON keys, so renaming a property
        // changes the file format.
        var payload = new
        {
            gstin = business.Gstin ?? "",
            fp = $"{fromDate:MMyyyy}",
            generatedUtc = DateTime.UtcNow,
            disclaimer = "GSTR-1 preparation export from LannoLin — verify before portal upload.",
            b2b = sales.Where(s => s.IsB2B).Select(s => new
            {
                ctin = s.CustomerGstin,
                inv = new[]
                {
                    new
                    {
                        // Each B2B invoice becomes its own entry with a one-element inv array.
                        // Invoices for the same customer GSTIN are not merged into one entry.
                        inum = s.InvoiceNumber,
                        idt = s.InvoiceDate.ToString("dd-MM-yyyy"),
                        val = s.GrandTotal,
                        pos = s.PlaceOfSupplyStateCode,
                        taxableValue = s.TaxableAmount,
                        cgst = s.CgstAmount,
                        sgst = s.SgstAmount,
                        igst = s.IgstAmount,
                        cess = s.CessAmount
                    }
                }
            }),
            b2c = sales.Where(s => !s.IsB2B)
                .GroupBy(s => s.PlaceOfSupplyStateCode).Select(g => new
                {
                    pos = g.Key,
                    taxableValue = g.Sum(x => x.TaxableAmount),
                    cgst = g.Sum(x => x.CgstAmount),
                    sgst = g.Sum(x => x.SgstAmount),
                    igst = g.Sum(x => x.IgstAmount),
                    cess = g.Sum(x => x.CessAmount)
                }),
            hsn = new
            {
                data = hsnSummaries.Select(h => new
                {
                    hsn_cd = h.HsnCode,
                    quantity = h.TotalQuantity,
                    taxableValue = h.TaxableValue,
                    camt = h.CgstAmount,
                    samt = h.SgstAmount,
                    iamt = h.IgstAmount,
                    cess = h.CessAmount
                })
            }
        };

        // GetDirectoryName yields an empty string for a bare file name, so no folder is created
        // and the file lands in the current directory.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // Serializes with indentation. A null GSTIN has already been replaced by an empty string.
        // The fp value uses only fromDate's month and year, so a March start gives "03" followed
        // by the four-digit year, whatever toDate is.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // Overwrites any existing file at outputPath; cancellation is passed through to the write.
        await File.WriteAllTextAsync(outputPath, json, Encoding.UTF8, ct);
        return outputPath;
    }

    /// <summary>
    /// Products catalogue export plus stock.
    /// </summary>
    public async Task<string> ExportProductsCsvAsync(Guid businessId, Guid warehouseId, string outputPath, CancellationToken ct = default)
    {
        // Only active products of the business are exported, sorted by name. Barcodes are loaded
        // so the primary one can be picked per row.
        var products = await _db.Products.Include(p => p.BaseUnit).Include(p => p.Barcodes)
            .Where(p => p.BusinessId == businessId && p.IsActive).OrderBy(p => p.Name).ToListAsync(ct);

        // Maps product id to quantity on hand for one warehouse. ToDictionaryAsync throws if the
        // warehouse has two balance rows for the same product.
        var stockMap = await _db.StockBalances
            .Where(b => b.WarehouseId == warehouseId)
            .ToDictionaryAsync(b => b.ProductId, b => b.QuantityOnHand, ct);

        // Header order must match the field order appended for each product below.
        var sb = new StringBuilder();
        sb.AppendLine("Name,Sku,Barcode,HsnCode,GstRate,PurchasePrice,SellingPrice,Mrp,StockOnHand");
        foreach (var p in products)
        {
            // Uses the first barcode flagged primary; a product with none gets an empty cell.
            var barcode = p.Barcodes.FirstOrDefault(b => b.IsPrimary)?.Barcode ?? "";
            // A product with no balance row in this warehouse reports 0 stock.
            var stock = stockMap.GetValueOrDefault(p.Id, 0);
            // Only Name is wrapped in quotes, with each embedded quote doubled, so a name like 5"
            // Pipe becomes "5"" Pipe". The other fields are written unquoted.
            sb.AppendLine($"\"{p.Name.Replace("\"", "\"\"")}\",{p.Sku},{barcode},{p.HsnSacCode},{p.GstRatePercent}," +
                          $"{p.PurchasePrice}," +
                          $"{p.SellingPrice}," +
                          $"{p.Mrp}," +
                          $"{stock}");
        }
        // Same directory handling as the JSON export: folders are created only when outputPath
        // includes a directory part.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(outputPath, sb.ToString(), Encoding.UTF8, ct);
        return outputPath;
    }
}

/// <summary>India HSN reference seeding and search.</summary>
public sealed class HsnReferenceService : IHsnReferenceService
{
    /// <summary>
    /// Database context used both for seeding and for search.
    /// </summary>
    private readonly IEllaVanDbContext _db;
    public HsnReferenceService(IEllaVanDbContext db) => _db = db;

    /// <summary>Seeds standard Indian HSN master codes for common retail shop items when none exist.</summary>
    public async Task SeedDefaultHsnMasterAsync(CancellationToken ct = default)
    {
        // Seeding is all-or-nothing: if even one HSN row exists, nothing is added, so a partly
        // filled table is never topped up.
        var hasAny = await _db.HsnMasters.AnyAsync(ct);
        if (hasAny) return;

        // Tuples of code, description, default GST rate, default cess rate and service flag. Some
        // codes, such as 3004, 1905 and 8528, appear twice with different rates and descriptions,
        // so each becomes a separate row.
        var defaults = new[]
        {
            // --- 0% GST (Exempt - Fresh / Natural / Unbranded) ---
            ("0401", "Fresh Milk & Cream (unprocessed)", 0m, 0m, false),
            ("0701", "Fresh Vegetables (Potatoes, Tomatoes, Onions)", 0m, 0m, false),
            ("0803", "Fresh Fruits", 0m, 0m, false),
            ("1001", "Wheat & Meslin (unbranded)", 0m, 0m, false),
            ("1006", "Rice (unbranded / non-prepackaged)", 0m, 0m, false),
            ("1905", "Bread (unbranded)", 0m, 0m, false),
            ("2501", "Common Salt", 0m, 0m, false),
            ("4901", "Printed Books, Newspapers, Journals", 0m, 0m, false),
            
            // --- 5% GST (Essential Staples / Basics) ---
            ("0402", "Skimmed Milk Powder / Condensed Milk", 5m, 0m, false),
            ("0902", "Tea (Packaged)", 5m, 0m, false),
            ("0910", "Spices (Turmeric, Ginger, Cumin, etc.)", 5m, 0m, false),
            ("1507", "Edible Vegetable Oils (Soybean, Groundnut, Mustard)", 5m, 0m, false),
            ("1701", "Sugar & Jaggery (Packaged)", 5m, 0m, false),
            ("3002", "Vaccines, Human Blood & Antisera", 5m, 0m, false),
            ("3004", "Medicaments / Pharmaceutical Formulations (Life-saving / Standard)", 5m, 0m, false),
            ("6109", "Garments / Apparel (Sale value up to ₹1,000)", 5m, 0m, false),
            ("6403", "Footwear (Sale value up to ₹1,000)", 5m, 0m, false),

            // --- 12% GST (Standard / Lifestyle / Processed) ---
            ("0405", "Butter, Ghee & Dairy Spreads", 12m, 0m, false),
            ("2009", "Fruit Juices & Vegetable Juices", 12m, 0m, false),
            ("3004", "Medicines & Ayurvedic Formulations (Standard 12%)", 12m, 0m, false),
            ("3005", "Bandages, Surgical Dressings & First Aid", 12m, 0m, false),
            ("4820", "Notebooks, Registers, Account Books, Diaries", 12m, 0m, false),
            ("6203", "Readymade Garments (Above ₹1,000)", 12m, 0m, false),
            ("6404", "Footwear (Above ₹1,000)", 12m, 0m, false),
            ("8517", "Mobile Phones & Smartphones", 12m, 0m, false),
            ("9608", "Ball Point Pens, Fountain Pens & Markers", 12m, 0m, false),

            // --- 18% GST (Standard Processed / FMCG / Machinery) ---
            ("1905", "Biscuits, Cakes & Pastries", 18m, 0m, false),
            ("2106", "Food Preparations, Health Supplements", 18m, 0m, false),
            ("3304", "Beauty, Makeup & Skin Care Preparations", 18m, 0m, false),
            ("3305", "Hair Oils, Shampoos & Hair Care", 18m, 0m, false),
            ("3401", "Soaps & Organic Surface-Active Bars", 18m, 0m, false),
            ("3402", "Washing Preparations & Detergents", 18m, 0m, false),
            ("3917", "PVC Pipes, Tubes & Fittings", 18m, 0m, false),
            ("3923", "Plastic Packing Containers & Bottles", 18m, 0m, false),
            ("4011", "New Pneumatic Rubber Tyres (Cycle/Scooter/Auto)", 18m, 0m, false),
            ("7214", "Iron & Steel Bars / Rods (TMT Bars)", 18m, 0m, false),
            ("7318", "Screws, Bolts, Nuts & Hardware Fasteners", 18m, 0m, false),
            ("8443", "Printers, Scanners & Cartridges", 18m, 0m, false),
            ("8471", "Computers, Laptops & Data Processing Machines", 18m, 0m, false),
            ("8504", "Power Adapters, UPS, Inverters & Chargers", 18m, 0m, false),
            ("8528", "Monitors & LED TVs (up to 32 inch)", 18m, 0m, false),
            ("8536", "Electrical Switches, Sockets & Circuit Breakers", 18m, 0m, false),
            ("9018", "Medical & Surgical Instruments", 18m, 0m, false),
            ("9403", "Office & Home Furniture", 18m, 0m, false),

            // --- 28% GST (Luxury / Demerit / High Value) ---
            ("2202", "Aerated Beverages & Soft Drinks (plus 12% Cess)", 28m, 12m, false),
            ("2523", "Portland Cement & Building Cement", 28m, 0m, false),
            ("3208", "Paints & Varnishes (Synthetic)", 28m, 0m, false),
            ("8415", "Air Conditioners", 28m, 0m, false),
            ("8418", "Refrigerators & Deep Freezers", 28m, 0m, false),
            ("8450", "Washing Machines", 28m, 0m, false),
            ("8528", "Large LED TVs (Above 32 inch)", 28m, 0m, false),
            ("8711", "Motorcycles & Two-Wheelers", 28m, 0m, false),

            // --- Common Services (Service SAC Codes - 5% / 18%) ---
            ("9963", "Restaurant & Catering Services (Non-AC / Standard)", 5m, 0m, true),
            ("9971", "Financial & Banking Services", 18m, 0m, true),
            ("9982", "Accounting, Auditing & Legal Services", 18m, 0m, true),
            ("9983", "IT, Software & Technical Consulting Services", 18m, 0m, true),
            ("9987", "Maintenance, Repair & Installation Services", 18m, 0m, true)
        };

        // Deconstructs each tuple in order; the tuple field order must match the property
        // assignments below.
        foreach (var (code, desc, rate, cess, isSvc) in defaults)
        {
            _db.HsnMasters.Add(new HsnMaster
            {
                Code = code,
                Description = desc,
                DefaultGstRate = rate,
                DefaultCessRate = cess,
                IsService = isSvc
            });
        }
        // Every default row is inserted in a single SaveChangesAsync call.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns every HSN row when query is null or blank; otherwise it returns rows matching the
    /// trimmed, lower-cased term.
    /// </summary>
    public async Task<IReadOnlyList<HsnMaster>> SearchAsync(string? query = null, CancellationToken ct = default)
    {
        // Runs on every search, but after the first successful seeding this is a single existence
        // check.
        await SeedDefaultHsnMasterAsync(ct);

        var q = _db.HsnMasters.AsQueryable();
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Lower-cases the term so matching ignores case against the lower-cased code and
            // description.
            string term = query.Trim().ToLower();
            // A term matches on code, description or the rate's text form. For example "18" hits
            // every 18% row and also any code containing "18", such as 8418 or 8518.
            q = q.Where(h => h.Code.ToLower().Contains(term)
                          || h.Description.ToLower().Contains(term)
                          || h.DefaultGstRate.ToString().Contains(term));
        }

        // Results are sorted by default GST rate and then by code, so duplicate codes with
        // different rates appear in separate rate groups.
        return await q.OrderBy(h => h.DefaultGstRate).ThenBy(h => h.Code).ToListAsync(ct);
    }
}
