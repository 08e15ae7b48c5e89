/*
 * Renders sales invoices as PDFs, PNG previews, thermal text and raw printer bytes, manages
 * branding images, and generates barcodes, then reads each output back to check it. SellAsync
 * finalizes two units at 450 and reloads the invoice with details. PdfAsync prints it with the
 * stored paper and template and extracts the text and first page size. PdfPig reads the PDFs back
 * and ZXing decodes the barcode SVGs after they are drawn into a grey pixel buffer. The PNG size
 * helper reads the width and height fields of the PNG header.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using LannoLin.Infrastructure.Printing;
using UglyToad.PdfPig;
using Xunit;
using ZXing;

namespace LannoLin.Tests;

public sealed class PrintingTests
{
    /// <summary>
    /// A small PNG kept inline. It is written to disk as the upload source, used as the expected
    /// copy, and padded to build an oversize file.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>Two of one product at 450 (5% GST in India), finalized for a named customer as SalesPosViewModel does.</summary>
    private static async Task<SalesInvoice> SellAsync(TestApp app, decimal paid)
    {
        // The product costs 400 and sells at 450 with a 5% rate. Its 10 units of opening stock
        // cover the two sold.
        var c = app.Ctx;
        var us = c.Business.TaxRegime == TaxRegime.UsSalesTax;
        var unit = await app.Get<IEllaVanDbContext>().UnitsOfMeasure.FirstAsync(u => u.BusinessId == c.Business.Id);
        var product = await app.Get<IProductService>().CreateProductAsync(new(c.Business.Id, c.DefaultBranch.Id, c.DefaultWarehouse.Id,
            c.CurrentFinancialYear.Id, "Basmati Rice 5 kg", "RICE-5", "", ProductType.Goods, unit.Id, "1006", 5m, 0m, 400m, 450m, 450m, 480m,
            false, 1m, true, false, false, 10m));
        // The customer has no GST number, and the state follows the regime: Karnataka and 29 for
        // India, Texas and TX for the US.
        var customer = await app.Get<IPartyService>().CreateCustomerAsync(c.Business.Id, "Meera Nair", "9812345678", null, "12 Lake View",
            us ? "Texas" : "Karnataka", us ? "TX" : "29");
        // A US sale needs a tax location, so the first active jurisdiction is used. Indian sales
        // pass none.
        Guid? place = us ? (await app.Get<ISalesTaxJurisdictionService>().ListAsync(c.Business.Id, activeOnly: true))[0].Id : null;
        var sales = app.Get<ISalesService>();
        // Two units at 450 give 900 taxable. At 5% GST the tax is 45, split 22.50 CGST and 22.50
        // SGST, for a total of 945. Any amount paid is taken in cash; otherwise the sale goes on
        // credit.
        var invoice = await sales.FinalizeSaleAsync(new CreateSaleRequest(c.Business.Id, c.DefaultBranch.Id, c.DefaultWarehouse.Id,
            c.CurrentFinancialYear.Id, customer.Id, SalesDocumentType.TaxInvoice, DateOnly.FromDateTime(DateTime.Today), null, 0, paid,
            paid > 0 ? PaymentMode.Cash : PaymentMode.Credit, null, [new SalesLineInput(product.Id, unit.Id, 2m, 450m, 0m)], SalesTaxJurisdictionId: place));
        // The invoice is reloaded with its details, because the PDF and receipt builders read its
        // lines and party.
        return (await sales.GetSaleWithDetailsAsync(invoice.Id))!;
    }

    /// <summary>As SalesHistoryViewModel.OpenPdfAsync: paper and template from the stored settings; returns the PDF's text and first page size.</summary>
    private static async Task<(string Text, int Width, int Height)> PdfAsync(TestApp app, SalesInvoice invoice)
    {
        var printer = app.Get<IPrinterSettingsService>();
        var settings = await printer.GetSettingsAsync(app.Ctx.Business.Id);
        var tpl = await printer.GetTemplateSettingsAsync(app.Ctx.Business.Id);
        // Each invoice goes to its own file under the app's root, named by invoice number.
        var path = Path.Combine(app.Root, "Invoices", invoice.InvoiceNumber + ".pdf");
        await app.Get<IInvoicePdfService>().GenerateSalesInvoicePdfAsync(app.Ctx.Business, invoice, path, settings.PaperSize, tpl);
        using var pdf = PdfDocument.Open(path);
        var page = pdf.GetPage(1);
        // Text from all pages is joined, because a long invoice may spill over. Page size is
        // rounded to whole points; A4 is 595 × 842.
        return (string.Concat(pdf.GetPages().Select(p => p.Text)), (int)Math.Round(page.Width), (int)Math.Round(page.Height));
    }

    /// <summary>Words wrap across lines in the PDF, so text is compared without white space.</summary>
    private static string Squash(string s) => Regex.Replace(s, @"\s", "");

    private static (int Width, int Height) PngSize(byte[] png)
    {
        // Every PNG begins with byte 0x89 followed by "PNG", so a wrong format fails here before
        // the size is read.
        Assert.Equal("\x89PNG", Encoding.Latin1.GetString(png, 0, 4));
        // The PNG header stores width at bytes 16–19 and height at bytes 20–23 as big-endian
        // integers.
        return ((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19], (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
    }

    [Fact]
    public async Task A4PdfOfAFinalizedSaleShowsNumberCustomerAndGrandTotalAndThePreviewRendersAPng()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var invoice = await SellAsync(app, 945m);
        Assert.Equal(945m, invoice.GrandTotal);

        var (text, width, height) = await PdfAsync(app, invoice);
        // A4 paper gives a 595 × 842 point page.
        Assert.Equal((595, 842), (width, height));
        Assert.Contains("No: " + invoice.InvoiceNumber, text);
        Assert.Contains("Meera Nair", text);
        Assert.Contains("Grand total₹ 945.00", text);

        // As InvoiceDesignViewModel draws its preview: thermal paper is previewed on an A5 sheet at 90 dpi.
        var tpl = await app.Get<IPrinterSettingsService>().GetTemplateSettingsAsync(app.Ctx.Business.Id);
        // A5 at 90 dpi: 148 mm ÷ 25.4 × 90 ≈ 524 pixels wide and 210 mm ÷ 25.4 × 90 ≈ 744 high.
        // The ranges allow for rounding.
        var (w, h) = PngSize(InvoicePreview.RenderFirstPagePng(app.Ctx.Business, tpl, InvoicePaperSize.Thermal80mm));
        Assert.InRange(w, 523, 526);
        Assert.InRange(h, 743, 745);
        // A4 at 90 dpi is 210 mm ÷ 25.4 × 90 ≈ 744 pixels wide, the same as the A5 height above.
        Assert.InRange(PngSize(InvoicePreview.RenderFirstPagePng(app.Ctx.Business, tpl, InvoicePaperSize.A4, invoice)).Width, 743, 745);
    }

    [Theory]
    [InlineData(InvoiceTemplateStyle.ClassicBlue, InvoicePaperSize.A4, false)]
    [InlineData(InvoiceTemplateStyle.MinimalMono, InvoicePaperSize.A5, false)]
    [InlineData(InvoiceTemplateStyle.ModernTeal, InvoicePaperSize.A5, true)]
    [InlineData(InvoiceTemplateStyle.CompactRetail, InvoicePaperSize.A4, true)]
    [InlineData(InvoiceTemplateStyle.ElegantBorder, InvoicePaperSize.Thermal80mm, false)]
    [InlineData(InvoiceTemplateStyle.BoldStripe, InvoicePaperSize.Thermal58mm, true)]
    public async Task InvoicePdfCarriesTheRegionsTaxLinesInEveryStyleAndPaperSize(InvoiceTemplateStyle style, InvoicePaperSize paper, bool us)
    {
        await using var app = await TestApp.WithBusinessAsync(us);
        var printer = app.Get<IPrinterSettingsService>();
        // The chosen paper and template are stored first, because PdfAsync reads them back from
        // settings just as the history page does.
        await printer.SaveSettingsAsync(app.Ctx.Business.Id, new BillingPrinterSettings(paper, "", false));
        await printer.SaveTemplateSettingsAsync(app.Ctx.Business.Id, InvoiceTemplateSettings.Default with { Style = style });
        var invoice = await SellAsync(app, 0m);

        var (text, width, height) = await PdfAsync(app, invoice);
        // Thermal sizes have no PDF page of their own: they print on A4.
        Assert.Equal(paper == InvoicePaperSize.A5 ? (420, 595) : (595, 842), (width, height));
        text = Squash(text);
        Assert.Contains(Squash("BILL TO Meera Nair"), text);
        Assert.Contains(Squash("No: " + invoice.InvoiceNumber), text);
        // US: 900 × 8.25% = 74.25, total 974.25. India: 900 at 5% gives 22.50 CGST and 22.50 SGST,
        // total 945. The sale is on credit, so the balance due equals the grand total.
        string[] expected = us
            ? ["EIN: 12-3456789", "Tax location: Austin", "Subtotal $ 900.00", "Sales tax 8.25% $ 74.25", "Grand total $ 974.25",
               "Balance due $ 974.25", "Nine Hundred Seventy Four Dollars and Twenty Five Cents Only"]
            : ["TAX INVOICE", "GSTIN: 29ABCDE1234F1Z5", "Place of supply: 29", "HSN/SAC", "GST 5%", "CGST ₹ 22.50", "SGST ₹ 22.50",
               "Grand total ₹ 945.00", "Balance due ₹ 945.00", "Rupees Nine Hundred Forty Five Only"];
        Assert.All(expected, e => Assert.Contains(Squash(e), text));
        // With white space removed, "GST" appears somewhere in every Indian invoice and nowhere in
        // a US one.
        Assert.Equal(us, !text.Contains("GST"));
    }

    [Fact]
    public async Task ThermalReceiptFitsThePaperWidthAndTheEscPosPayloadIsFramed()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var invoice = await SellAsync(app, 945m);
        var receipt = app.Get<IThermalReceiptService>();
        foreach (var (paper, chars) in new[] { (ThermalPaperWidth.Width58mm, 32), (ThermalPaperWidth.Width80mm, 48) })
        {
            // Empty lines are dropped, so only printed lines are checked against the width.
            var lines = receipt.BuildReceiptPreview(app.Ctx.Business, invoice, paper).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.All(lines, l => Assert.True(l.Length <= chars, $"'{l}' is wider than {chars}"));
            Assert.Contains(new string('-', chars), lines);
            Assert.Contains(lines, l => l.StartsWith("Inv: " + invoice.InvoiceNumber));
            // Amounts are right-aligned to the full width: "CGST:" (5) + (chars − 10) spaces +
            // "22.50" (5) = chars. At 32 columns that is 22 spaces.
            Assert.Contains("CGST:" + new string(' ', chars - 10) + "22.50", lines);
            // "GRAND TOTAL:" (12) + (chars − 22) spaces + "Rs. 945.00" (10) fills exactly chars
            // columns.
            Assert.Contains("GRAND TOTAL:" + new string(' ', chars - 22) + "Rs. 945.00", lines);
        }

        var payload = receipt.BuildEscPosPayload(app.Ctx.Business, invoice, ThermalPaperWidth.Width58mm, openCashDrawer: true);
        // With openCashDrawer the payload opens with these seven bytes. The last five appear only
        // when the drawer is requested.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x70, 0x00, 0x19, 0xFA }, payload[..7]);
        Assert.Equal(new byte[] { 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x00 }, payload[^6..]);
        // Between the seven-byte prefix and the six-byte suffix lies the 58 mm preview text,
        // encoded as ASCII byte for byte.
        Assert.Equal(receipt.BuildReceiptPreview(app.Ctx.Business, invoice, ThermalPaperWidth.Width58mm), Encoding.ASCII.GetString(payload[7..^6]));
        // Without the drawer the body starts at index 2, so the two payloads agree from there on.
        Assert.Equal(payload[7..], receipt.BuildEscPosPayload(app.Ctx.Business, invoice, ThermalPaperWidth.Width58mm)[2..]);
        // No print spooler on this machine: the send reports failure.
        Assert.False(app.Get<IRawPrinterService>().SendBytesToPrinter("POS-80", payload, "Invoice " + invoice.InvoiceNumber));
    }

    [Fact]
    public async Task BrandingImagesAreCopiedReplacedRefusedAndPrinted()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var id = app.Ctx.Business.Id;
        var src = Path.Combine(app.Root, "pick.png");
        File.WriteAllBytes(src, Png);
        var branding = app.Get<IBrandingImageService>();
        // Save copies the chosen file into a per-business folder and returns the new path.
        var logo = branding.Save(id, "logo", src)!;
        // The folder name is the business id in "N" form: 32 hex digits with no hyphens.
        var folder = Path.Combine(app.Root, "Branding", id.ToString("N"));
        Assert.Equal(folder, Path.GetDirectoryName(logo));
        var tpl = InvoiceTemplateSettings.Default with { StampPath = branding.Save(id, "stamp", src), SignaturePath = branding.Save(id, "signature", src) };
        await Task.Delay(1100); // file names carry the second
        // Saving a second logo deletes the earlier logo file.
        tpl = tpl with { LogoPath = branding.Save(id, "logo", src) };
        Assert.False(File.Exists(logo));
        // Three files remain: stamp, signature and the new logo.
        Assert.Equal(3, Directory.GetFiles(folder).Length);
        Assert.Equal(Png, File.ReadAllBytes(tpl.LogoPath!));

        // The invoice prints all three images.
        var pdf = Path.Combine(app.Root, "sample.pdf");
        await app.Get<IInvoicePdfService>().GenerateSalesInvoicePdfAsync(app.Ctx.Business, InvoicePreview.SampleInvoice(app.Ctx.Business), pdf, InvoicePaperSize.A4, tpl);
        // The sample invoice draws logo, stamp and signature, so page 1 carries three images.
        using (var doc = PdfDocument.Open(pdf)) Assert.Equal(3, doc.GetPage(1).GetImages().Count());

        var text = Path.Combine(app.Root, "notes.png");
        File.WriteAllText(text, "not an image at all");
        var big = Path.Combine(app.Root, "big.png");
        // The valid PNG followed by 3 MiB of zero bytes, to pass the image check but exceed the
        // size limit.
        File.WriteAllBytes(big, [.. Png, .. new byte[3 * 1024 * 1024]]);
        Assert.Throws<InvalidOperationException>(() => branding.Save(id, "logo", text));
        Assert.Throws<InvalidOperationException>(() => branding.Save(id, "logo", big));
        // The kind name is case-sensitive: "Logo" is refused where "logo" is accepted.
        Assert.Throws<ArgumentException>(() => branding.Save(id, "Logo", src));

        // This path climbs out of the branding folder back to the source file under the app root.
        // Delete leaves it in place, as the check below shows.
        branding.Delete(Path.Combine(folder, "..", "..", "pick.png"));
        // A null path is ignored rather than thrown on.
        branding.Delete(null);
        Assert.True(File.Exists(src));
        branding.Delete(tpl.StampPath);
        Assert.False(File.Exists(tpl.StampPath));
    }

    [Fact]
    public async Task BarcodeSvgsDecodeBackToTheSku()
    {
        await using var app = await TestApp.StartAsync();
        var barcodes = app.Get<IBarcodeService>();
        Assert.Equal(("RICE-5", BarcodeFormat.CODE_128), Decode(barcodes.GenerateCode128Svg("RICE-5")));
        Assert.Equal(("RICE-5", BarcodeFormat.QR_CODE), Decode(barcodes.GenerateQrCodeSvg("RICE-5")));
    }

    /// <summary>Rasterises the SVG's rectangles and reads the code back.</summary>
    private static (string, BarcodeFormat) Decode(string svg)
    {
        // The image size comes from the viewBox. Only whole numbers are matched.
        var box = Regex.Match(svg, "viewBox=\"0 0 (\\d+) (\\d+)\"");
        int w = int.Parse(box.Groups[1].Value), h = int.Parse(box.Groups[2].Value);
        // Every pixel starts white (255) in a one-byte-per-pixel grey buffer.
        var px = Enumerable.Repeat((byte)255, w * h).ToArray();
        // The pattern expects x, y, width and height in that order with whole-number values. Any
        // rect written otherwise is skipped, and decoding would then fail.
        foreach (Match r in Regex.Matches(svg, "<rect x=\"(\\d+)\" y=\"(\\d+)\" width=\"(\\d+)\" height=\"(\\d+)\""))
        {
            var v = r.Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
            // Each rectangle row is filled black: v[2] pixels starting at column v[0] of row y.
            for (var y = v[1]; y < v[1] + v[3]; y++) Array.Fill(px, (byte)0, y * w + v[0], v[2]);
        }
        // TryHarder makes ZXing search the image more thoroughly. Gray8 tells it there is one
        // luminance byte per pixel.
        var result = new BarcodeReaderGeneric { Options = { TryHarder = true } }.Decode(new RGBLuminanceSource(px, w, h, RGBLuminanceSource.BitmapFormat.Gray8));
        // Decode returns null when nothing is found, so a bad SVG fails here with a
        // NullReferenceException.
        return (result.Text, result.BarcodeFormat);
    }
}
