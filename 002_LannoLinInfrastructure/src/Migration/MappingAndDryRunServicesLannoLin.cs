/*
 * Describes how a spreadsheet's columns map to product fields, and supplies a fixed set of preset
 * layouts for vendor exports. A profile must name the source columns for product name and SKU. The
 * barcode, HSN, GST rate, price and opening stock columns are optional. MappedImportPreview
 * carries total, valid and duplicate row counts together with the headers found and any validation
 * warnings.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Migration;

/// <summary>Column mapping profile.</summary>
public sealed record ColumnMappingProfile(
    string ProfileName,
    string SourceVendor,
    string NameColumn,
    string SkuColumn,
    string? BarcodeColumn,
    string? HsnColumn,
    string? GstRateColumn,
    string? PurchasePriceColumn,
    string? SellingPriceColumn,
    string? MrpColumn,
    string? OpeningStockColumn);

public sealed record MappedImportPreview(
    int TotalRows,
    int ValidRows,
    int DuplicateSkus,
    IReadOnlyList<string> DetectedHeaders,
    IReadOnlyList<string> ValidationWarnings);

/// <summary>Preset templates covering BUSY, Marg, Vyapar, Zoho Books, QuickBooks.</summary>
public static class PresetMappingProfiles
{
    /// <summary>
    /// Holds six presets. The first uses header names that match the profile's own field names. The
    /// last two leave the barcode and MRP columns null, so their files supply neither value.
    /// </summary>
    public static readonly IReadOnlyList<ColumnMappingProfile> All =
    [
        new ColumnMappingProfile("Generic CSV", "CSV", "Name", "Sku", "Barcode", "HsnCode", "GstRate", "PurchasePrice", "SellingPrice", "Mrp", "OpeningStock"),
        new ColumnMappingProfile("BUSY Accounting Export", "BUSY", "Item Name", "Alias", "Barcode", "HSN Code", "Tax Category", "Purchase Price", "Sale Price", "MRP", "Op. Stock"),
        new ColumnMappingProfile("Marg ERP Export", "Marg", "Product Name", "Code", "Barcode", "HSN", "GST%", "P.Rate", "S.Rate", "MRP", "Stock"),
        new ColumnMappingProfile("Vyapar Item Export", "Vyapar", "Item name", "Item code", "Barcode", "HSN", "Tax Rate", "Purchase price", "Sale price", "MRP", "Opening stock quantity"),
        new ColumnMappingProfile("Zoho Books Item Export", "ZohoBooks", "Item Name", "SKU", null, "HSN/SAC", "Tax Percentage", "Purchase Rate", "Rate", null, "Initial Stock"),
        new ColumnMappingProfile("QuickBooks Product Export", "QuickBooks", "Product/Service Name", "SKU", null, "HSN", "GST", "Purchase Cost", "Sales Price/Rate", null, "Quantity On Hand"),
    ];
}
