using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Printing;

/// <summary>
/// Renders the live print-template preview. Builds a believable sample invoice on the fly,
/// or uses a real one when supplied, and rasterises only its first page through
/// the same document code the printed output uses.
/// </summary>
public static class InvoicePreview
{
    /// <summary>Builds an in-memory sample invoice for preview, populated with the tax fields
    /// of the business's tax regime.</summary>
    public static SalesInvoice SampleInvoice(Business business)
    {
        // US business: sales tax. Otherwise GST (India): intra-state CGST + SGST.
        var isUsPreview = business.TaxRegime == TaxRegime.UsSalesTax;
        // Non-GST-registered Indian businesses preview as TaxInvoice; US businesses always preview
        // as GstBill so the tax columns render.
        var invoice = new SalesInvoice
        {
            InvoiceNumber = (string.IsNullOrWhiteSpace(business.InvoicePrefix) ? "INV" : business.InvoicePrefix) + "-00001",
            InvoiceDate = DateOnly.FromDateTime(DateTime.Today),
            DocumentType = business.IsGstRegistered || isUsPreview
                ? SalesDocumentType.TaxInvoice
                : SalesDocumentType.TaxInvoice,
            Customer = new Customer
            {
                Name = "Sample Customer",
                Mobile = isUsPreview ? "(512) 555-0100" : "9876543210",
                BillingAddress = isUsPreview ? "100 Main St, Austin, TX 78701" : "45 Station Road, Pune 411001"
            },
            PlaceOfSupplyStateCode = business.StateCode,
            SalesTaxJurisdictionName = isUsPreview ? "Default location" : null,
            SalesTaxRatePercent = isUsPreview ? 8.25m : 0
        };

        // Mixed GST rates (5, 12, 18) and one discounted line exercise every tax column; HSN 1006
        // is applied to all lines alike.
        var samples = new[]
        {
            (Name: "Basmati Rice 5 kg", Qty: 2m, Price: 450m, GstRate: 5m, Disc: 0m),
            (Name: "Sunflower Oil 1 L", Qty: 3m, Price: 165m, GstRate: 5m, Disc: 0m),
            (Name: "Detergent Powder 1 kg", Qty: 1m, Price: 120m, GstRate: 18m, Disc: 5m),
            (Name: "Notebook A4 (pack of 6)", Qty: 2m, Price: 210m, GstRate: 12m, Disc: 0m),
            (Name: "LED Bulb 9 W", Qty: 4m, Price: 95m, GstRate: 12m, Disc: 0m)
        };
        foreach (var (name, qty, price, gstRate, disc) in samples)
        {
            var gross = qty * price;
            // Discount is taken before rounding, e.g. 1 x 120 at 5% gives 114.00 taxable.
            var taxable = Math.Round(gross - (gross * disc / 100m), 2);
            // GST is rounded once per line, then split in half, so CGST and SGST can carry a third
            // decimal (e.g. 20.52 / 2 = 10.26, but 0.05 / 2 = 0.025).
            var tax = isUsPreview ? 0m : Math.Round(taxable * gstRate / 100m, 2);
            // US lines carry only sales tax at the fixed 8.25% also set on the invoice header; GST
            // fields stay zero.
            var usSalesTax = isUsPreview ? Math.Round(taxable * 8.25m / 100m, 2) : 0m;
            invoice.Items.Add(new SalesItem
            {
                Product = new Product { Name = name },
                Quantity = qty,
                UnitPrice = price,
                DiscountPercent = disc,
                TaxableAmount = taxable,
                GstRatePercent = isUsPreview ? 0m : gstRate,
                CgstAmount = tax / 2m,
                SgstAmount = tax / 2m,
                SalesTaxAmount = usSalesTax,
                LineTotal = taxable + tax + usSalesTax,
                HsnSacCode = "1006"
            });
        }

        // Totals are summed from the rounded line values so header and lines agree; no round-off
        // is applied and the sample is shown fully paid.
        invoice.TaxableAmount = invoice.Items.Sum(i => i.TaxableAmount);
        invoice.CgstAmount = invoice.Items.Sum(i => i.CgstAmount);
        invoice.SgstAmount = invoice.Items.Sum(i => i.SgstAmount);
        invoice.SalesTaxAmount = invoice.Items.Sum(i => i.SalesTaxAmount);
        invoice.GrandTotal = invoice.TaxableAmount + invoice.CgstAmount + invoice.SgstAmount + invoice.SalesTaxAmount;
        invoice.PaidAmount = invoice.GrandTotal;
        return invoice;
    }

    /// <summary>
    /// Returns the first page of the rendered invoice (or a sample one) as a PNG byte array.
    /// Thermal sizes are previewed on an A5 portrait sheet; this does not affect printing.
    /// </summary>
    public static byte[] RenderFirstPagePng(Business business, InvoiceTemplateSettings tpl, InvoicePaperSize paper,
        SalesInvoice? invoice = null, int dpi = 90) =>
        InvoicePdfService.BuildDocument(business, invoice ?? SampleInvoice(business),
                paper is InvoicePaperSize.Thermal80mm or InvoicePaperSize.Thermal58mm ? InvoicePaperSize.A5 : paper, tpl)
            .GenerateImages(new ImageGenerationSettings { RasterDpi = dpi, ImageFormat = ImageFormat.Png })
            .First();
}
