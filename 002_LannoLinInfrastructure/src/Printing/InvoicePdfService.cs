/*
 * Renders a sales document (tax invoice, credit note, quotation and the like) to a PDF file with
 * QuestPDF. GenerateSalesInvoicePdfAsync resolves the template, hands off to BuildDocument and
 * writes the result to disk on a worker thread. BuildDocument gathers every derived setting
 * (accent colour, currency symbol, date format, title, base font size, pre-read branding images)
 * into one Ctx object. The layout helpers Header, BillTo, Items, TotalsAndNotes and SignatureBlock
 * each read that Ctx and switch on the template style. The helpers never touch the file system, so
 * all I/O happens before layout starts.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using LannoLin.Application.Common;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Infrastructure.Printing;

/// <summary>QuestPDF community-licensed PDF generator for GST invoices.</summary>
public sealed class InvoicePdfService : IInvoicePdfService
{
    /// <summary>
    /// A static constructor runs once, before the type is first used, so the global QuestPDF
    /// license is already set when any document is built. QuestPDF refuses to generate output until
    /// a license type has been chosen.
    /// </summary>
    static InvoicePdfService()
    {
        // QuestPDF community license.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Returns a task that completes once the file at outputPath has been written. A null template
    /// falls back to InvoiceTemplateSettings.Default.
    /// </summary>
    public Task GenerateSalesInvoicePdfAsync(
        Business business,
        SalesInvoice invoice,
        string outputPath,
        InvoicePaperSize paperSize = InvoicePaperSize.A4,
        InvoiceTemplateSettings? template = null,
        CancellationToken ct = default)
    {
        // Rendering is CPU-bound, so it runs on the thread pool. The token only stops the work if
        // it is cancelled before the delegate starts; a render already in progress runs to the
        // end.
        return Task.Run(() =>
        {
            // For a bare file name, GetDirectoryName returns an empty string, and the directory
            // step is skipped so the file goes to the current directory.
            var dir = Path.GetDirectoryName(outputPath);
            // CreateDirectory does nothing when the folder already exists, and it also creates any
            // missing parent folders.
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

            var document = BuildDocument(business, invoice, paperSize,
                template ?? InvoiceTemplateSettings.Default);
            // GeneratePdf runs the layout and writes the file, replacing any file already at
            // outputPath.
            document.GeneratePdf(outputPath);
        }, ct);
    }

    // ----- Model -----

    private sealed class Ctx
    {
        /// <summary>
        /// Ctx is built once per document in BuildDocument and then shared read-only by every
        /// layout helper.
        /// </summary>
        public required Business Business { get; init; }
        public required SalesInvoice Invoice { get; init; }
        /// <summary>
        /// Holds the resolved template, never null by this point, because the caller substitutes
        /// the default template.
        /// </summary>
        public required InvoiceTemplateSettings Tpl { get; init; }
        /// <summary>
        /// A hex colour string from ResolveAccentColor, used for borders, fills, titles and accent
        /// text.
        /// </summary>
        public required string Accent { get; init; }
        public required bool IsUs { get; init; }
        /// <summary>
        /// Currency symbol placed in front of every amount; it defaults to "₹" when the business
        /// has none set.
        /// </summary>
        public required string Cur { get; init; }
        /// <summary>
        /// A .NET custom date format string, applied with the invariant culture so month names
        /// don't change with the machine's locale.
        /// </summary>
        public required string DateFmt { get; init; }
        /// <summary>
        /// True only when the template asks for the HSN column and the business is not under the US
        /// regime.
        /// </summary>
        public required bool ShowHsn { get; init; }
        /// <summary>
        /// True only when the template allows discounts and at least one line actually has a
        /// discount, so an all-zero Disc% column is never drawn.
        /// </summary>
        public required bool ShowDisc { get; init; }
        public required string Title { get; init; }
        /// <summary>
        /// Base font size in points. Every other text size in the layout is an offset from it:
        /// labels use Font - 1, batch and GST sub-lines use Font - 1.5, and the grand total uses
        /// Font + 2.
        /// </summary>
        public required float Font { get; init; }
        // Pre-read branding bytes so missing/locked files can never throw mid-render.
        public byte[]? Logo { get; init; }
        /// <summary>
        /// Stamp image bytes; null when the stamp is turned off in the template or the file could
        /// not be read.
        /// </summary>
        public byte[]? Stamp { get; init; }
        /// <summary>
        /// Signature image bytes. When this is null, SignatureBlock leaves blank space for a
        /// handwritten signature instead.
        /// </summary>
        public byte[]? Signature { get; init; }

        /// <summary>
        /// Style shortcuts that let the helpers test the template style without repeating enum
        /// comparisons.
        /// </summary>
        public InvoiceTemplateStyle Style => Tpl.Style;
        public bool Minimal => Style == InvoiceTemplateStyle.MinimalMono;
        public bool Compact => Style == InvoiceTemplateStyle.CompactRetail;

        /// <summary>
        /// Formats an amount with grouping and two decimals in the invariant culture. For example,
        /// 1234.5 with the default symbol becomes "₹ 1,234.50".
        /// </summary>
        public string Money(decimal v) =>
            Cur + " " + v.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats every printed date (invoice date and due date) with the single format chosen in
        /// BuildDocument.
        /// </summary>
        public string Date(DateOnly d) => d.ToString(DateFmt, CultureInfo.InvariantCulture);
    }

    // ----- Document structure -----

    public static Document BuildDocument(
        Business business,
        SalesInvoice invoice,
        InvoicePaperSize paperSize,
        InvoiceTemplateSettings tpl)
    {
        // The US flag switches the date format, hides the HSN column and GST sub-lines, renames
        // the tax columns and labels, and adds the sales-tax total line.
        var isUs = business.TaxRegime == TaxRegime.UsSalesTax;
        // A5 pages and the Compact style use a smaller base font and tighter margins.
        var smallPage = paperSize == InvoicePaperSize.A5
                      || tpl.Style == InvoiceTemplateStyle.CompactRetail;

        // The title goes by precedence: a non-blank template HeaderTitle wins first, then the
        // document type, and finally "TAX INVOICE" or "INVOICE" depending on GST registration.
        // Font example: A4 with ClassicBlue and FontSizeAdjust 0.5 gives 9.5pt, while A5 with the
        // same adjustment gives 8.5pt.
        var c = new Ctx
        {
            Business = business,
            Invoice = invoice,
            Tpl = tpl,
            Accent = ResolveAccentColor(tpl),
            IsUs = isUs,
            Cur = string.IsNullOrWhiteSpace(business.CurrencySymbol) ? "₹" : business.CurrencySymbol,
            // DateOnly has no time zone; US uses M/D/Y display convention.
            DateFmt = isUs ? "MM/dd/yyyy" : "dd-MMM-yyyy",
            ShowHsn = tpl.ShowHsnColumn && !isUs,
            ShowDisc = tpl.ShowItemDiscount && invoice.Items.Any(i => i.DiscountPercent > 0),
            Title = !string.IsNullOrWhiteSpace(tpl.HeaderTitle)
                ? tpl.HeaderTitle
                : invoice.DocumentType == SalesDocumentType.CreditNote ? "CREDIT NOTE"
                : invoice.DocumentType == SalesDocumentType.Quotation ? "QUOTATION"
                : invoice.DocumentType == SalesDocumentType.ProformaInvoice ? "PROFORMA INVOICE"
                : invoice.DocumentType == SalesDocumentType.DeliveryChallan ? "DELIVERY CHALLAN"
                : invoice.DocumentType == SalesDocumentType.BillOfSupply ? "BILL OF SUPPLY"
                : business.IsGstRegistered ? "TAX INVOICE" : "INVOICE",
            Font = (smallPage ? 8f : 9f) + tpl.FontSizeAdjust,
            Logo = tpl.ShowLogo ? ReadImage(tpl.LogoPath) : null,
            Stamp = tpl.ShowStamp ? ReadImage(tpl.StampPath) : null,
            Signature = tpl.ShowSignatureImage ? ReadImage(tpl.SignaturePath) : null,
        };

        // Any paper size not listed here, including A4 itself, maps to A4.
        var size = paperSize switch
        {
            InvoicePaperSize.A5 => PageSizes.A5,
            InvoicePaperSize.Legal => PageSizes.Legal,
            InvoicePaperSize.Letter => PageSizes.Letter,
            _ => PageSizes.A4,
        };
        // The small-page rule is checked first, so ElegantBorder on A5 still gets 18pt. On A4 or
        // Letter, ElegantBorder gets 34pt and every other style gets 28pt.
        var margin = smallPage ? 18f : c.Style == InvoiceTemplateStyle.ElegantBorder ? 34f : 28f;

        // The composition lambda runs when the document is generated, not here, so it captures Ctx
        // and the page settings worked out above.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(size);
                page.Margin(margin);
                // Sets the default text style inherited by every text element on the page; the
                // helpers only override size, weight and colour.
                page.DefaultTextStyle(x => x.FontSize(c.Font).FontFamily("Lato"));

                // Centered formal: accent border around the whole page. Sidebar: fixed-width
                // accent strip down the side. Both are cheap, safe decorations.
                if (c.Style == InvoiceTemplateStyle.ElegantBorder)
                    page.Background().Padding(margin / 2).Border(1.5f).BorderColor(c.Accent);
                else if (c.Style == InvoiceTemplateStyle.BoldStripe)
                    page.Background().Row(r =>
                    {
                        // A fixed 9pt accent column; the relative item after it takes the
                        // remaining width and stays unfilled. Header, BillTo, Items and
                        // TotalsAndNotes shift right by 8pt for this style to keep text near the
                        // strip.
                        r.ConstantItem(9f).Background(c.Accent);
                        r.RelativeItem();
                    });

                // The page header is drawn on every page, so a long item table that spills over
                // repeats the business block and title.
                page.Header().Element(h => Header(h, c));
                // The page body stacks four sections in order: bill-to, items, totals and
                // signature. Compact uses smaller vertical gaps throughout.
                page.Content().PaddingVertical(c.Compact ? 6 : 10).Column(col =>
                {
                    col.Item().Element(e => BillTo(e, c));
                    col.Item().PaddingTop(c.Compact ? 6 : 10).Element(e => Items(e, c));
                    // ShowEntire keeps the totals block in one piece: if it doesn't fit in the
                    // space left, it moves whole to the next page instead of splitting.
                    col.Item().ShowEntire().PaddingTop(c.Compact ? 6 : 10).Element(e => TotalsAndNotes(e, c));
                    col.Item().ShowEntire().PaddingTop(c.Compact ? 10 : 18).Element(e => SignatureBlock(e, c));
                });
                // The footer pairs a fixed grey credit line on the left with a right-aligned "Page
                // X of Y" counter.
                page.Footer().Row(r =>
                {
                    r.RelativeItem().Text("Generated by Invoice Studio — invoicestudio.example")
                        .FontSize(7).FontColor(Colors.Grey.Medium);
                    r.RelativeItem().Text(t =>
                    {
                        t.AlignRight();
                        t.DefaultTextStyle(x => x.FontSize(7).FontColor(Colors.Grey.Medium));
                        t.Span("Page ");
                        // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills
                        // during layout, so the total is correct even though it isn't known when
                        // this line is composed.
                        t.CurrentPageNumber();
                        t.Span(" of ");
                        t.TotalPages();
                    });
                });
            });
        });
    }

    /// <summary>Renders a stack of plain text lines. Extracted so the branded header
    /// bar (inverted colours, over an accent bar) can reuse the same business block
    /// as the inline headers without duplicating it.</summary>
    private static void BusinessLines(ColumnDescriptor col, Ctx c, string? color, bool center)
    {
        // The local L helper closes over col, color and center, so every line of the business
        // block gets the same colour and alignment; only the bold flag changes per line.
        void L(string text, bool bold = false)
        {
            var t = col.Item().Text(text);
            if (color is not null) t.FontColor(color);
            if (bold) t.Bold();
            if (center) t.AlignCenter();
        }

        var b = c.Business;
        // The trading Name is printed by the caller as the heading, so the legal name is added
        // only when it is non-blank and differs from it.
        if (!string.IsNullOrWhiteSpace(b.LegalName) && b.LegalName != b.Name) L(b.LegalName!);
        if (!string.IsNullOrWhiteSpace(b.Address)) L(b.Address!);
        // Blank parts are dropped before the join. For example, a blank District with a set state
        // and PIN gives "StateName, PinCode", and if all three are blank the locality line is
        // skipped.
        var locality = string.Join(", ", new[] { b.District, b.StateName, b.PinCode }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (locality.Length > 0) L(locality);
        // GSTIN is shown only for GST-registered businesses, and EIN only under the US regime. A
        // business can never show both unless it is registered for GST and also runs the US
        // regime.
        if (b.IsGstRegistered && !string.IsNullOrWhiteSpace(b.Gstin)) L("GSTIN: " + b.Gstin, bold: true);
        if (c.IsUs && !string.IsNullOrWhiteSpace(b.TaxRegistrationNumber))
            L("EIN: " + b.TaxRegistrationNumber);
        var contacts = new List<string>();
        if (!string.IsNullOrWhiteSpace(b.Mobile)) contacts.Add("Phone: " + b.Mobile);
        if (!string.IsNullOrWhiteSpace(b.Email)) contacts.Add("Email: " + b.Email);
        // Phone and email share a single line, joined with a separator, so a business with both
        // still uses only one row.
        if (contacts.Count > 0) L(string.Join("  |  ", contacts));
    }

    /// <summary>Invoice number / date / optional due date block.</summary>
    private static void MetaLines(ColumnDescriptor col, Ctx c, string? color, bool alignRight)
    {
        // Like BusinessLines, L applies the shared colour and alignment to each line; here the
        // invoice number is the only bold line.
        void L(string text, bool bold = false)
        {
            var t = col.Item().Text(text);
            if (color is not null) t.FontColor(color);
            if (bold) t.Bold();
            if (alignRight) t.AlignRight();
        }

        L("No: " + c.Invoice.InvoiceNumber, bold: true);
        L("Date: " + c.Date(c.Invoice.InvoiceDate));
        // The due-date line is added only when DueDate has a value, so the block has either two
        // lines or three.
        if (c.Invoice.DueDate is not null) L("Due: " + c.Date(c.Invoice.DueDate.Value));
    }

    /// <summary>
    /// Draws the logo inside a square of the given size; FitArea scales it to fit that square
    /// without distorting it. With no logo the container is left empty, but callers also check Logo
    /// so that they don't reserve the column at all.
    /// </summary>
    private static void Logo(IContainer e, Ctx c, float size)
    {
        if (c.Logo is null) return;
        e.Width(size).Height(size).Image(c.Logo).FitArea();
    }

    private static void Header(IContainer container, Ctx c)
    {
        // The name size is the base for every variant: ModernTeal adds 2 (18pt, or 15pt for
        // Compact) and ElegantBorder adds 4.
        var nameSize = c.Compact ? 13f : 16f;
        switch (c.Style)
        {
            // There are four layouts. ModernTeal, ElegantBorder and BoldStripe each have their own
            // case; ClassicBlue, MinimalMono, CompactRetail and any other style fall through to
            // default.
            case InvoiceTemplateStyle.ModernTeal:
                // Wide accent bar carrying the business on the left and the
                // invoice meta on the right — white text throughout.
                container.Column(col =>
                {
                    col.Item().Background(c.Accent).Padding(14).Row(row =>
                    {
                        // The 58pt logo column holds the 48pt image plus 10pt of right padding.
                        if (c.Logo is not null)
                            row.ConstantItem(58).PaddingRight(10)
                               .Element(e => Logo(e, c, 48));
                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Text(c.Business.Name).FontSize(nameSize + 2).Bold().FontColor(Colors.White);
                            BusinessLines(left, c, Colors.White, false);
                        });
                        // The meta column has a fixed 170pt width, so the business column on the
                        // left absorbs all the leftover width.
                        row.ConstantItem(170).Column(right =>
                        {
                            right.Item().Text(c.Title).AlignRight().FontSize(15).Bold().FontColor(Colors.White);
                            MetaLines(right, c, Colors.White, alignRight: true);
                        });
                    });
                });
                break;

            // Unlike the other cases, this one lays out number and date itself in a single row
            // instead of calling MetaLines.
            case InvoiceTemplateStyle.ElegantBorder:
                // Logo/name/details centred, flanked by accent rules, title below.
                container.Column(col =>
                {
                    if (c.Logo is not null)
                        col.Item().AlignCenter().Element(e => Logo(e, c, 56));
                    col.Item().Text(c.Business.Name).AlignCenter().FontSize(nameSize + 4)
                        .Bold().FontColor(c.Accent);
                    BusinessLines(col, c, Colors.Grey.Darken2, center: true);
                    col.Item().PaddingTop(8).Row(r =>
                    {
                        // The 7pt top padding lowers each flanking rule to roughly the middle of
                        // the title text between them.
                        r.RelativeItem().PaddingTop(7).LineHorizontal(0.8f).LineColor(c.Accent);
                        r.AutoItem().PaddingHorizontal(10).Text(c.Title).FontSize(13).Bold()
                            .FontColor(c.Accent).LetterSpacing(0.08f);
                        r.RelativeItem().PaddingTop(7).LineHorizontal(0.8f).LineColor(c.Accent);
                    });
                    col.Item().PaddingTop(4).Row(r =>
                    {
                        r.RelativeItem().Text("No: " + c.Invoice.InvoiceNumber).Bold();
                        // The due date, when present, is appended to the same text run as the date
                        // rather than given a line of its own.
                        r.RelativeItem().Text("Date: " + c.Date(c.Invoice.InvoiceDate) +
                            (c.Invoice.DueDate is { } d ? "   Due: " + c.Date(d) : string.Empty))
                            .AlignRight();
                    });
                });
                break;

            case InvoiceTemplateStyle.BoldStripe:
                // Title + meta run down the accent strip beside the business block;
                // a solid rule separates it from the items table.
                container.PaddingLeft(8).Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        if (c.Logo is not null)
                            row.ConstantItem(56).PaddingRight(8).Element(e => Logo(e, c, 48));
                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Text(c.Business.Name).Bold().FontSize(nameSize);
                            BusinessLines(left, c, Colors.Grey.Darken2, false);
                        });
                        row.ConstantItem(190).Column(right =>
                        {
                            right.Item().Text(c.Title).AlignRight().FontSize(22).ExtraBold()
                               .FontColor(c.Accent);
                            MetaLines(right, c, null, alignRight: true);
                        });
                    });
                    // A 3pt solid accent bar that separates the header from the bill-to block.
                    col.Item().PaddingTop(8).Height(3).Background(c.Accent);
                });
                break;

            default:
                container.Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // Compact shrinks the logo column to 44pt and the image to 36pt; otherwise
                        // they are 56pt and 48pt.
                        if (c.Logo is not null)
                            row.ConstantItem(c.Compact ? 44 : 56).PaddingRight(8)
                               .Element(e => Logo(e, c, c.Compact ? 36 : 48));
                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Text(c.Business.Name).Bold().FontSize(nameSize)
                                .FontColor(c.Minimal ? Colors.Black : c.Accent);
                            BusinessLines(left, c, color: null, center: false);
                        });
                        row.ConstantItem(c.Compact ? 150 : 175).Element(box =>
                        {
                            // Minimal shows title and meta with no box; every other style in this
                            // case draws a 1pt accent border with 6pt padding.
                            var inner = c.Minimal ? box.AlignTop()
                                : box.AlignTop().Border(1).BorderColor(c.Accent).Padding(6);
                            inner.Column(right =>
                            {
                                right.Item().Text(c.Title).AlignRight().FontSize(c.Compact ? 12 : 14)
                                    .Bold().FontColor(c.Minimal ? Colors.Black : c.Accent);
                                MetaLines(right, c, null, alignRight: true);
                            });
                        });
                    });
                    col.Item().PaddingTop(c.Compact ? 4 : 8)
                       .LineHorizontal(c.Minimal ? 0.6f : 1f)
                       .LineColor(c.Minimal ? Colors.Black : Colors.Grey.Lighten1);
                });
                break;
        }
    }

    /// <summary>
    /// Prints the customer block on the left and the tax-location details in a fixed 200pt column
    /// on the right.
    /// </summary>
    private static void BillTo(IContainer container, Ctx c)
    {
        var inv = c.Invoice;
        // Centered formal style wraps bill-to and document details in one bordered panel,
        // giving the customer block a visual anchor under the header; Sidebar indents it
        // clear of the accent strip.
        var panel = c.Style == InvoiceTemplateStyle.ElegantBorder
            ? container.Border(0.6f).BorderColor(c.Accent).Padding(8)
            : c.Style == InvoiceTemplateStyle.BoldStripe ? container.PaddingLeft(8) : container;
        panel.Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text("BILL TO").FontSize(c.Font - 1).Bold()
                   .FontColor(c.Minimal ? Colors.Grey.Darken2 : c.Accent).LetterSpacing(0.05f);
                // A document with no linked customer is labelled "Walk-in Customer".
                col.Item().Text(inv.Customer?.Name ?? "Walk-in Customer").FontSize(c.Font + 1).Bold();
                if (!string.IsNullOrWhiteSpace(inv.Customer?.Mobile)
                    && inv.Customer!.Mobile != "0000000000")
                    col.Item().Text("Phone: " + inv.Customer.Mobile);
                // The billing address is gated by the template flag as well as by the address
                // being present.
                if (c.Tpl.ShowCustomerAddress
                    && !string.IsNullOrWhiteSpace(inv.Customer?.BillingAddress))
                    col.Item().Text(inv.Customer.BillingAddress);
                if (!string.IsNullOrWhiteSpace(inv.CustomerGstin))
                    col.Item().Text("GSTIN: " + inv.CustomerGstin);
            });
            row.ConstantItem(200).Column(right =>
            {
                // US documents show the sales-tax jurisdiction; all others show the
                // place-of-supply state code. Each line is printed only when its value is
                // non-blank.
                if (c.IsUs)
                {
                    if (!string.IsNullOrWhiteSpace(inv.SalesTaxJurisdictionName))
                        right.Item().Text("Tax location: " + inv.SalesTaxJurisdictionName).AlignRight();
                }
                else if (!string.IsNullOrWhiteSpace(inv.PlaceOfSupplyStateCode))
                    right.Item().Text("Place of supply: " + inv.PlaceOfSupplyStateCode).AlignRight();
                // The exemption certificate is shown only when the sale is flagged as exempt and a
                // certificate value exists.
                if (inv.IsTaxExemptSale && !string.IsNullOrWhiteSpace(inv.TaxExemptionCertificate))
                    right.Item().Text("Exemption cert.: " + inv.TaxExemptionCertificate).AlignRight();
            });
        });
    }

    private static void Items(IContainer container, Ctx c)
    {
        (c.Style == InvoiceTemplateStyle.BoldStripe ? container.PaddingLeft(8) : container).Table(table =>
        {
            // Each optional column here (HSN, Disc) has a matching conditional cell in the header
            // and in each row. All three must stay in step, or cells shift into the wrong columns.
            // Dropping HSN widens the Item column from 3 to 3.8 to use the freed space.
            table.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(22);                 // #
                cols.RelativeColumn(c.ShowHsn ? 3 : 3.8f); // Item
                if (c.ShowHsn) cols.RelativeColumn(0.95f);
                cols.RelativeColumn(0.8f);                 // Qty
                cols.RelativeColumn(1f);                   // Rate
                if (c.ShowDisc) cols.RelativeColumn(0.7f); // Disc
                cols.RelativeColumn(1.1f);                 // Taxable
                cols.RelativeColumn(0.95f);                // Tax
                cols.RelativeColumn(1.2f);                 // Total
            });

            // Header cells get the accent fill only when the style calls for a
            // solid table head; otherwise a plain or light-grey head with accent text.
            bool solidHead = c.Style is InvoiceTemplateStyle.ClassicBlue
                or InvoiceTemplateStyle.ModernTeal
                or InvoiceTemplateStyle.CompactRetail
                or InvoiceTemplateStyle.BoldStripe;
            // A solid head is filled with the accent colour; ElegantBorder gets a light grey head,
            // and the remaining styles get white.
            string headBg = solidHead ? c.Accent
                : c.Style == InvoiceTemplateStyle.ElegantBorder
                    ? Colors.Grey.Lighten4 : Colors.White;
            // Header text is white on a solid head; otherwise it is black for Minimal and
            // accent-coloured for every other style.
            string headFg = solidHead ? Colors.White
                : c.Minimal ? Colors.Black : c.Accent;
            var pad = c.Compact ? 2.5f : 4f;

            // For Minimal, the head cell has only a black bottom border and headBg is ignored;
            // other styles fill the cell background.
            static IContainer Head(IContainer ct, string headBg, string headFg, bool minimal,
                float pad) => minimal
                ? ct.BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(pad).PaddingHorizontal(3)
                : ct.Background(headBg).PaddingVertical(pad).PaddingHorizontal(3);

            // The table header row repeats at the top of each page when the item table breaks
            // across pages.
            table.Header(h =>
            {
                h.Cell().Element(ct => Head(ct, headBg, headFg, c.Minimal, pad)).Text("#").Bold().FontColor(headFg);
                h.Cell().Element(ct => Head(ct, headBg, headFg, c.Minimal, pad)).Text("Item").Bold().FontColor(headFg);
                if (c.ShowHsn) h.Cell().Element(ct => Head(ct, headBg, headFg, c.Minimal, pad)).Text("HSN/SAC").Bold().FontColor(headFg);
                h.Cell().Element(ct => Head(ct, headBg, headFg, c.Minimal, pad)).Text("Qty").AlignRight().Bold().FontColor(headFg);
                h.Cell().Element(ct => Head(ct, headBg, headFg, c.Minimal, pad)).Text("Rate").AlignRight().Bold().FontColor(headFg);
                if (c.ShowDisc) h.Cell().Element(ct => Head(ct, headBg, headFg, c.Minimal, pad)).Text("Disc%").AlignRight().Bold().FontColor(headFg);
                h.Cell().Element(ct => Head(ct, headBg, headFg, c.Minimal, pad)).Text(c.IsUs ? "Amount" : "Taxable").AlignRight().Bold().FontColor(headFg);
                h.Cell().Element(ct => Head(ct, headBg, headFg, c.Minimal, pad)).Text(c.IsUs ? "Tax" : "GST").AlignRight().Bold().FontColor(headFg);
                h.Cell().Element(ct => Head(ct, headBg, headFg, c.Minimal, pad)).Text("Total").AlignRight().Bold().FontColor(headFg);
            });

            // Every body cell gets a thin grey bottom border; the shade flag only changes the
            // background.
            IContainer Cell(IContainer ct, bool shade) => ct.Background(shade ? Colors.Grey.Lighten5 : Colors.White)
                .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(pad).PaddingHorizontal(3);

            // n is both the printed line number and the zebra counter, so rows 2, 4, 6 and so on
            // are shaded.
            var n = 0;
            foreach (var item in c.Invoice.Items)
            {
                n++;
                // Zebra shading needs the template flag and an even row, and it never applies to
                // Minimal.
                var shade = c.Tpl.ZebraRows && n % 2 == 0 && !c.Minimal;
                // The Tax/GST column is the sum of all tax components of the line, so the same
                // cell works for both GST and US sales tax.
                var taxAmount = item.CgstAmount + item.SgstAmount + item.IgstAmount + item.CessAmount + item.SalesTaxAmount;
                table.Cell().Element(ct => Cell(ct, shade)).Text(n.ToString(CultureInfo.InvariantCulture));
                table.Cell().Element(ct => Cell(ct, shade)).Column(ic =>
                {
                    // A line with no loaded product shows the text "Item".
                    ic.Item().Text(item.Product?.Name ?? "Item");
                    if (!string.IsNullOrWhiteSpace(item.BatchNumber))
                        ic.Item().Text("Batch " + item.BatchNumber).FontSize(c.Font - 1.5f).FontColor(Colors.Grey.Darken1);
                    // The GST rate is printed with at most two decimals, so 18.00 shows as "18"
                    // and 12.5 as "12.5".
                    if (!c.IsUs && item.GstRatePercent > 0)
                        ic.Item().Text($"GST {item.GstRatePercent:0.##}%").FontSize(c.Font - 1.5f).FontColor(Colors.Grey.Darken1);
                });
                if (c.ShowHsn) table.Cell().Element(ct => Cell(ct, shade)).Text(item.HsnSacCode ?? "-");
                // Quantity drops trailing zeros: 2.500 prints as "2.5" and 3 as "3".
                table.Cell().Element(ct => Cell(ct, shade)).Text(item.Quantity.ToString("0.###", CultureInfo.InvariantCulture)).AlignRight();
                table.Cell().Element(ct => Cell(ct, shade)).Text(item.UnitPrice.ToString("N2", CultureInfo.InvariantCulture)).AlignRight();
                // When the Disc% column is shown, lines without a discount get an empty cell,
                // keeping the column count intact.
                if (c.ShowDisc)
                    table.Cell().Element(ct => Cell(ct, shade)).Text(item.DiscountPercent > 0
                        ? item.DiscountPercent.ToString("0.##", CultureInfo.InvariantCulture) : "").AlignRight();
                table.Cell().Element(ct => Cell(ct, shade)).Text(item.TaxableAmount.ToString("N2", CultureInfo.InvariantCulture)).AlignRight();
                table.Cell().Element(ct => Cell(ct, shade)).Text(taxAmount.ToString("N2", CultureInfo.InvariantCulture)).AlignRight();
                table.Cell().Element(ct => Cell(ct, shade)).Text(item.LineTotal.ToString("N2", CultureInfo.InvariantCulture)).AlignRight();
            }
        });
    }

    /// <summary>
    /// Puts notes on the left (amount in words, bank details, terms) and a fixed-width totals stack
    /// on the right.
    /// </summary>
    private static void TotalsAndNotes(IContainer container, Ctx c)
    {
        var inv = c.Invoice;
        (c.Style == InvoiceTemplateStyle.BoldStripe ? container.PaddingLeft(8) : container).Row(row =>
        {
            // The notes column takes all width not used by the totals column, with 14pt of space
            // before it.
            row.RelativeItem().PaddingRight(14).Column(left =>
            {
                if (c.Tpl.ShowAmountInWords)
                {
                    left.Item().Text("Amount in words").FontSize(c.Font - 1).Bold()
                        .FontColor(Colors.Grey.Darken2);
                    // The grand total is spelled out by AmountInWords using the business's
                    // currency code.
                    left.Item().PaddingBottom(8).Text(
                        AmountInWords.Format(inv.GrandTotal, c.Business.CurrencyCode))
                        .Italic();
                }

                if (c.Tpl.ShowBankDetails && !string.IsNullOrWhiteSpace(c.Tpl.BankDetails))
                {
                    left.Item().Border(0.6f).BorderColor(Colors.Grey.Lighten1).Padding(6).Column(bank =>
                    {
                        bank.Item().Text(c.IsUs ? "Payment details" : "Bank / UPI details")
                            .FontSize(c.Font - 1).Bold().FontColor(Colors.Grey.Darken2);
                        // Bank details are split per line and trimmed, which also strips a
                        // trailing carriage return; blank lines are dropped.
                        foreach (var line in c.Tpl.BankDetails.Split('\n')
                                     .Select(l => l.Trim()).Where(l => l.Length > 0))
                            bank.Item().Text(line);
                    });
                    // An 8pt spacer that separates the bank box from the terms below it.
                    left.Item().Height(8);
                }

                if (!string.IsNullOrWhiteSpace(c.Tpl.FooterTerms))
                {
                    left.Item().Text("Terms & notes").FontSize(c.Font - 1).Bold()
                        .FontColor(Colors.Grey.Darken2);
                    left.Item().Text(c.Tpl.FooterTerms).FontSize(c.Font - 1)
                        .FontColor(Colors.Grey.Darken2);
                }
            });

            // Totals use a 200pt column for Compact and 230pt otherwise.
            row.ConstantItem(c.Compact ? 200 : 230).Column(t =>
            {
                // Each totals row is a relative label plus a fixed 100pt right-aligned amount, so
                // all amounts line up.
                void Line(string label, decimal value, bool bold = false)
                {
                    t.Item().PaddingVertical(1).Row(r =>
                    {
                        var l = r.RelativeItem().Text(label);
                        var v = r.ConstantItem(100).Text(c.Money(value)).AlignRight();
                        if (bold) { l.Bold(); v.Bold(); }
                    });
                }

                Line(c.IsUs ? "Subtotal" : "Taxable amount", inv.TaxableAmount);
                // Each GST component and cess is listed only when positive, so an intra-state sale
                // shows CGST and SGST while an inter-state sale shows IGST.
                if (inv.CgstAmount > 0) Line("CGST", inv.CgstAmount);
                if (inv.SgstAmount > 0) Line("SGST", inv.SgstAmount);
                if (inv.IgstAmount > 0) Line("IGST", inv.IgstAmount);
                if (inv.CessAmount > 0) Line("Cess", inv.CessAmount);
                // Under the US regime the sales-tax line is always printed, even at zero. The rate
                // drops trailing zeros, so 7.250 shows as "7.25%".
                if (c.IsUs)
                {
                    if (inv.ExemptSalesAmount > 0) Line("Of which non-taxable", inv.ExemptSalesAmount);
                    Line(inv.IsTaxExemptSale ? "Sales tax (exempt sale)"
                        : "Sales tax " + inv.SalesTaxRatePercent.ToString("0.###", CultureInfo.InvariantCulture) + "%",
                        inv.SalesTaxAmount);
                }
                // Round off can be negative or positive, so it is shown whenever it is non-zero.
                if (inv.RoundOffAmount != 0) Line("Round off", inv.RoundOffAmount);

                // ModernTeal and BoldStripe show the grand total on a solid accent fill; other
                // styles use a top rule instead.
                var filled = c.Style is InvoiceTemplateStyle.ModernTeal
                    or InvoiceTemplateStyle.BoldStripe;
                t.Item()
                    .PaddingTop(4)
                    .Element(e => filled
                        ? e.Background(c.Accent).Padding(5)
                        : e.BorderTop(1.2f)
                           .BorderColor(c.Minimal ? Colors.Black : c.Accent).PaddingTop(3))
                    .Row(r =>
                    {
                        string fg = filled ? Colors.White
                            : c.Minimal ? Colors.Black : c.Accent;
                        r.RelativeItem().Text("Grand total").FontSize(c.Font + 2).Bold().FontColor(fg);
                        // The grand-total amount column is 110pt, wider than the 100pt used for
                        // ordinary rows, to make room for the larger font.
                        r.ConstantItem(110).Text(c.Money(inv.GrandTotal)).FontSize(c.Font + 2).Bold()
                            .AlignRight().FontColor(fg);
                    });

                // Paid and Balance due follow the grand total and show only when positive.
                if (inv.PaidAmount > 0)
                    Line("Paid", inv.PaidAmount);
                if (inv.BalanceAmount > 0)
                    Line("Balance due", inv.BalanceAmount, bold: true);
            });
        });
    }

    private static void SignatureBlock(IContainer container, Ctx c)
    {
        // Skips the block entirely when there is no signature line, no signature image and no
        // stamp.
        if (!c.Tpl.ShowSignatureLine && c.Signature is null && c.Stamp is null) return;
        container.Row(row =>
        {
            row.RelativeItem().AlignBottom().Text(c.IsUs
                    ? "Thank you for your business."
                    : "This is a computer-generated invoice.")
                .FontSize(c.Font - 1).FontColor(Colors.Grey.Darken1);
            // A stamp adds 70pt to the column width (190pt to 260pt); 80pt of that goes to the
            // stamp image.
            row.ConstantItem(c.Stamp is not null ? 260f : 190f).Row(sig =>
            {
                if (c.Stamp is not null)
                    sig.ConstantItem(80).AlignBottom().PaddingRight(6).Height(76).Image(c.Stamp).FitArea();
                sig.RelativeItem().Column(col =>
                {
                    col.Item().AlignRight().Text("For " + c.Business.Name).Bold();
                    // Without a signature image, a 36pt blank space is left above the rule for a
                    // handwritten signature.
                    if (c.Signature is not null)
                        col.Item().AlignRight().Height(44).Image(c.Signature).FitArea();
                    else
                        col.Item().Height(36);
                    col.Item().LineHorizontal(0.7f).LineColor(Colors.Grey.Darken1);
                    if (!string.IsNullOrWhiteSpace(c.Tpl.SignatoryName))
                        col.Item().AlignRight().Text(c.Tpl.SignatoryName).Bold();
                    // The signatory title falls back to "Authorised Signatory" when the template
                    // leaves it blank.
                    col.Item().AlignRight().Text(
                        string.IsNullOrWhiteSpace(c.Tpl.SignatoryTitle)
                            ? "Authorised Signatory" : c.Tpl.SignatoryTitle)
                        .FontSize(c.Font - 1);
                });
            });
        });
    }

    /// <summary>Reads a branding file once; returns null when absent/unreadable so
    /// PDF generation never fails over a missing or locked image.</summary>
    private static byte[]? ReadImage(string? path)
    {
        // A blank path or a missing file gives null without any read. Only IOException and
        // UnauthorizedAccessException are caught; any other exception is passed on to the caller.
        try
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                ? File.ReadAllBytes(path) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Resolves the accent/header colour: an explicit hex override wins
    /// (Minimal stays near-black); otherwise the style's curated preset.</summary>
    private static string ResolveAccentColor(InvoiceTemplateSettings tpl)
    {
        // MinimalMono always returns its fixed colour and ignores any override.
        if (tpl.Style == InvoiceTemplateStyle.MinimalMono) return "#111827";
        // An override must be "#" followed by exactly six hex digits: "#1A2B3C" is accepted, while
        // "#abc" or "1A2B3C" fall back to the style's preset from InvoiceTemplateCatalog.
        return !string.IsNullOrWhiteSpace(tpl.AccentHex)
               && System.Text.RegularExpressions.Regex.IsMatch(tpl.AccentHex, @"^#[0-9A-Fa-f]{6}$")
            ? tpl.AccentHex!
            : InvoiceTemplateCatalog.DefaultAccent(tpl.Style);
    }
}
