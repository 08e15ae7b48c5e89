/*
 * Creates credit notes for returns against finalized sales invoices and debit notes for returns
 * against purchase invoices. It also posts simple expense vouchers and lists recent journal
 * entries. For each return it loads the original document with its items and validates every
 * returned line against it. It then recomputes tax for the returned quantity through the GST
 * engine, moves stock through batch rows and the inventory engine, and sends the resulting journal
 * lines to the accounting engine. Each return method runs inside one database transaction. The
 * bumped number counter, batch quantities, party balance, new document and journal link are saved
 * by a single SaveChangesAsync just before the commit.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>
/// Coordinates the database context with three engines: GST for line tax and round-off, inventory
/// for unit conversion and stock movements, and accounting for journal posting. The service keeps
/// no state of its own between calls.
/// </summary>
public sealed class ReturnsAndVouchersService : IReturnsAndVouchersService
{
    /// <summary>
    /// Provides the entity sets, the transaction, and change tracking. Every entity loaded or added
    /// through it is written only when SaveChangesAsync runs at the end of a return method.
    /// </summary>
    private readonly IEllaVanDbContext _db;
    private readonly IGstEngine _gst;
    private readonly IInventoryEngine _inventory;
    private readonly IAccountingEngine _accounting;

    /// <summary>
    /// All four dependencies are stored as given; nothing here checks them for null.
    /// </summary>
    public ReturnsAndVouchersService(IEllaVanDbContext db, IGstEngine gst, IInventoryEngine inventory, IAccountingEngine accounting)
    { _db = db; _gst = gst; _inventory = inventory; _accounting = accounting; }

    /// <summary>
    /// Builds a credit note that mirrors the original invoice's party, place of supply,
    /// jurisdiction and exemption data. It computes each returned line from the original line's
    /// price, discount and rates, restocks tracked products, and posts the reversing journal. The
    /// finished credit note is returned.
    /// </summary>
    public async Task<SalesInvoice> CreateSalesReturnAsync(
        Guid originalInvoiceId,
        IReadOnlyList<ReturnLineInput> items,
        string reason,
        PaymentMode refundMode,
        Guid? userId = null,
        CancellationToken ct = default)
    {
        // The cheap input checks run before any database query, so an empty item list or a blank
        // reason fails without touching data.
        if (items.Count == 0) throw new DomainException("RET_NO_ITEMS", "Select at least one item to return.");
        if (string.IsNullOrWhiteSpace(reason)) throw new DomainException("RET_REASON_REQUIRED", "Return reason is required.");

        var original = await _db.SalesInvoices
            .Include(s => s.Items)
            .Include(s => s.Customer)
            .FirstOrDefaultAsync(s => s.Id == originalInvoiceId, ct)
            ?? throw new DomainException("SALE_NOT_FOUND", "Original sales invoice not found.");
        // Draft or other non-finalized invoices are rejected, so only a posted sale can be
        // reversed.
        if (original.Status != DocumentStatus.Finalized) throw new DomainException("RET_INVALID_STATUS", "Only finalized invoices can be returned.");

        var business = await _db.Businesses.FirstAsync(b => b.Id == original.BusinessId, ct);
        // The tax regime chooses between the two tax paths below. With US sales tax, GST is
        // switched off for every line, sales tax is prorated from the original lines, and no
        // round-off is applied.
        var isSalesTax = business.TaxRegime == TaxRegime.UsSalesTax;

        // Nothing is committed unless every step up to CommitAsync succeeds. If any exception is
        // thrown, the finally block only disposes the transaction, leaving it uncommitted.
        var tx = await _db.BeginTransactionAsync(ct);
        try
        {
            // The credit note number comes from the same NextInvoiceNumber counter that the
            // business keeps. It is formatted to at least five digits, for example 42 becomes
            // CN-00042. The incremented counter is saved with the rest of the transaction.
            var cnNumber = $"CN-{business.NextInvoiceNumber:D5}";
            business.NextInvoiceNumber++;

            var creditNote = new SalesInvoice
            {
                BusinessId = original.BusinessId,
                BranchId = original.BranchId,
                WarehouseId = original.WarehouseId,
                FinancialYearId = original.FinancialYearId,
                CustomerId = original.CustomerId,
                DocumentType = SalesDocumentType.CreditNote,
                Status = DocumentStatus.Finalized,
                InvoiceNumber = cnNumber,
                InvoiceDate = DateOnly.FromDateTime(DateTime.Today),
                PlaceOfSupplyStateCode = original.PlaceOfSupplyStateCode,
                IsInterState = original.IsInterState,
                IsB2B = original.IsB2B,
                CustomerGstin = original.CustomerGstin,
                SalesTaxJurisdictionId = original.SalesTaxJurisdictionId,
                SalesTaxJurisdictionName = original.SalesTaxJurisdictionName,
                SalesTaxRatePercent = original.SalesTaxRatePercent,
                IsTaxExemptSale = original.IsTaxExemptSale,
                TaxExemptionCertificate = original.TaxExemptionCertificate,
                OriginalInvoiceId = original.Id,
                Notes = "Sales Return against " + original.InvoiceNumber + ": " + reason,
                CreatedByUserId = userId,
            };

            // Running totals across all returned lines, used later for the header amounts and the
            // journal lines.
            decimal taxableTotal = 0, cgstTotal = 0, sgstTotal = 0, igstTotal = 0, cessTotal = 0, exemptSalesAmount = 0, cogsTotal = 0, salesTaxTotal = 0;

            foreach (var ret in items)
            {
                // A return line is matched to the first original line with the same product. Each
                // return line is then checked on its own against that line's quantity.
                var origItem = original.Items.FirstOrDefault(i => i.ProductId == ret.ProductId)
                    ?? throw new DomainException("RET_ITEM_NOT_IN_INVOICE", "Returned product was not on the original invoice.");

                // The return quantity must be greater than zero and no more than the quantity
                // originally sold on that line. For example, with 5 sold, 0 and 6 are rejected and
                // 5 is accepted.
                if (ret.ReturnQuantity <= 0 || ret.ReturnQuantity > origItem.Quantity)
                    throw new DomainException("RET_INVALID_QTY", $"Return quantity must be between 0 and {origItem.Quantity}.");

                var product = await _db.Products.FirstAsync(p => p.Id == origItem.ProductId, ct);
                // The stock engine works in base units, so the returned quantity is converted
                // using the original line's unit before batches and movements are touched.
                var baseQty = await _inventory.ConvertToBaseUnitsAsync(product.Id, origItem.UnitId, ret.ReturnQuantity, ct);

                // Tax is recalculated for the returned quantity with the original price, discount,
                // rates and inclusive flag. GST applies only when the regime is not US sales tax,
                // the business is GST-registered, and the original was not a bill of supply.
                var gstRes = _gst.CalculateLine(new GstLineInput(
                    ret.ReturnQuantity, origItem.UnitPrice, origItem.DiscountPercent,
                    origItem.GstRatePercent, origItem.CessRatePercent,
                    origItem.IsTaxInclusive,
                    !isSalesTax && business.IsGstRegistered && original.DocumentType != SalesDocumentType.BillOfSupply,
                    original.IsInterState, business.CurrencyPrecision));

                decimal salesTaxAmount = 0;
                if (isSalesTax)
                {
                    // Sales tax is prorated by quantity rather than recalculated. For example,
                    // with 4 sold carrying 10.00 tax and 1 returned, the ratio is 0.25 and the
                    // line's tax is 2.50 at two-decimal precision.
                    var ratio = origItem.Quantity > 0 ? ret.ReturnQuantity / origItem.Quantity : 0;
                    salesTaxAmount = origItem.Quantity > 0
                        ? Math.Round(origItem.SalesTaxAmount * ratio, business.CurrencyPrecision, MidpointRounding.AwayFromZero)
                        : 0;
                    salesTaxTotal += salesTaxAmount;
                    // The taxable amount counts as exempt when the product was not sales-taxable
                    // or the whole original sale was tax-exempt.
                    if (!origItem.IsSalesTaxable || original.IsTaxExemptSale)
                        exemptSalesAmount += gstRes.TaxableAmount;
                }

                taxableTotal += gstRes.TaxableAmount;
                cgstTotal += gstRes.CgstAmount;
                sgstTotal += gstRes.SgstAmount;
                igstTotal += gstRes.IgstAmount;
                cessTotal += gstRes.CessAmount;

                // Cost of goods is prorated the same way but always rounded to two decimals. For
                // example, 80.00 over 4 units with 1 returned gives 20.00. A zero original
                // quantity gives zero instead of dividing by zero.
                var cogs = origItem.Quantity > 0
                    ? Math.Round(origItem.CogsAmount * (ret.ReturnQuantity / origItem.Quantity), 2, MidpointRounding.AwayFromZero)
                    : 0;
                cogsTotal += cogs;

                if (product.TrackStock)
                {
                    // Credit Note: Put stock back into the batch of original sale
                    if (origItem.StockBatchId != null)
                    {
                        var batch = await _db.StockBatches.FirstOrDefaultAsync(b => b.Id == origItem.StockBatchId.Value, ct);
                        if (batch != null)
                        {
                            // Returned stock is added back to the original batch, and the batch is
                            // marked active again even if it had been exhausted. If the batch row
                            // cannot be found, this step is skipped and only the movement is
                            // recorded.
                            batch.AvailableQuantity += baseQty;
                            batch.Status = BatchStatus.Active;
                            batch.UpdatedAtUtc = DateTime.UtcNow;
                        }
                    }

                    // The unit cost passed here is the prorated COGS per base unit, rounded to
                    // four decimals. For example, 20.00 over 12 base units gives 1.6667. When the
                    // base quantity is zero, the product's purchase price is used instead.
                    await _inventory.RecordMovementAsync(new StockMovementRequest(
                        original.BusinessId, original.BranchId, original.WarehouseId,
                        product.Id, origItem.StockBatchId,
                        StockMovementType.SalesReturn,
                        baseQty,
                        baseQty > 0 ? Math.Round(cogs / baseQty, 4, MidpointRounding.AwayFromZero) : product.PurchasePrice,
                        ReferenceType: "CreditNote", ReferenceId: creditNote.Id,
                        ReferenceNumber: cnNumber, Notes: "Return against " + original.InvoiceNumber,
                        UserId: userId, AllowNegativeStock: true), ct);
                }

                // The credit note line copies the original line's unit, price, rates and batch,
                // and stores the recalculated amounts. Its line total adds the prorated sales tax
                // to the GST engine's line total.
                creditNote.Items.Add(new SalesItem
                {
                    SalesInvoiceId = creditNote.Id,
                    ProductId = product.Id,
                    UnitId = origItem.UnitId,
                    Quantity = ret.ReturnQuantity,
                    BaseQuantity = baseQty,
                    UnitPrice = origItem.UnitPrice,
                    IsTaxInclusive = origItem.IsTaxInclusive,
                    DiscountPercent = origItem.DiscountPercent,
                    DiscountAmount = gstRes.DiscountAmount,
                    HsnSacCode = origItem.HsnSacCode,
                    GstRatePercent = origItem.GstRatePercent,
                    CessRatePercent = origItem.CessRatePercent,
                    TaxableAmount = gstRes.TaxableAmount,
                    CgstAmount = gstRes.CgstAmount,
                    SgstAmount = gstRes.SgstAmount,
                    IgstAmount = gstRes.IgstAmount,
                    CessAmount = gstRes.CessAmount,
                    IsSalesTaxable = origItem.IsSalesTaxable,
                    SalesTaxAmount = salesTaxAmount,
                    LineTotal = gstRes.LineTotal + salesTaxAmount,
                    CogsAmount = cogs,
                    StockBatchId = origItem.StockBatchId,
                    BatchNumber = origItem.BatchNumber
                });
            }

            // The pre-round total adds the taxable amount, every GST component and any sales tax.
            // Under GST, the engine then supplies the rounded grand total and the round-off
            // difference; under sales tax, the grand total is this sum unchanged.
            var pretaxTotal = taxableTotal + cgstTotal + sgstTotal + igstTotal + cessTotal + salesTaxTotal;
            decimal roundOff = 0, grandTotal = pretaxTotal;
            if (!isSalesTax)
            {
                roundOff = _gst.CalculateRoundOff(pretaxTotal, out grandTotal);
            }

            if (isSalesTax)
            {
                // The county, city and special portions are scaled by the share of the original
                // sales tax that is being returned. The state portion takes whatever remains, so
                // the four parts always add up to the total. For example, with a ratio of 0.25 and
                // county 2.00, city 1.00, special 0.50, the scaled parts are 0.50, 0.25 and 0.13.
                // The state portion is then 2.50 − 0.88 = 1.62.
                var ratio = original.SalesTaxAmount > 0 ? salesTaxTotal / original.SalesTaxAmount : 0;
                decimal scale(decimal v) => Math.Round(v * ratio, business.CurrencyPrecision, MidpointRounding.AwayFromZero);
                creditNote.CountyTaxAmount = scale(original.CountyTaxAmount);
                creditNote.CityTaxAmount = scale(original.CityTaxAmount);
                creditNote.SpecialTaxAmount = scale(original.SpecialTaxAmount);
                creditNote.StateTaxAmount = salesTaxTotal - creditNote.CountyTaxAmount - creditNote.CityTaxAmount - creditNote.SpecialTaxAmount;
                creditNote.SalesTaxAmount = salesTaxTotal;
                creditNote.ExemptSalesAmount = exemptSalesAmount;
            }

            creditNote.TaxableAmount = taxableTotal;
            creditNote.CgstAmount = cgstTotal;
            creditNote.SgstAmount = sgstTotal;
            creditNote.IgstAmount = igstTotal;
            creditNote.CessAmount = cessTotal;
            creditNote.RoundOffAmount = roundOff;
            creditNote.GrandTotal = grandTotal;
            creditNote.TotalCogs = cogsTotal;
            // The credit note is only queued here; it is written together with everything else at
            // SaveChangesAsync.
            _db.SalesInvoices.Add(creditNote);

            // Post Credit Note financial entry
            var lines = new List<JournalLineRequest>();

            // Debit Sales Revenue (reduces revenue)
            if (taxableTotal > 0) lines.Add(new("4010", taxableTotal, 0));

            // Debit Taxes (reverses taxes)
            if (cgstTotal > 0) lines.Add(new("2110", cgstTotal, 0));
            if (sgstTotal > 0) lines.Add(new("2120", sgstTotal, 0));
            if (igstTotal > 0) lines.Add(new("2130", igstTotal, 0));
            if (cessTotal > 0) lines.Add(new("2140", cessTotal, 0));
            // Sales tax is reversed on its own line, separate from the GST components above.
            if (salesTaxTotal > 0) lines.Add(new("2150", salesTaxTotal, 0));

            // Debit or Credit Round Off
            if (roundOff > 0) lines.Add(new("5900", roundOff, 0));
            else if (roundOff < 0) lines.Add(new("5900", 0, Math.Abs(roundOff)));

            // Credit AR (reduce customer balance) OR cash refund
            if (refundMode == PaymentMode.Credit && original.Customer != null)
            {
                // With a credit refund and a loaded customer, the grand total goes against
                // receivables for that customer, and the customer's running balance is lowered by
                // the same amount.
                lines.Add(new("1100", 0, grandTotal, "Customer", original.CustomerId));
                original.Customer.CurrentBalance -= grandTotal;
            }
            else
            {
                // Any other refund mode, or a credit refund without a customer, is refunded as
                // cash. The Cash mode uses the first account and every other mode uses the second.
                var drAccountCode = refundMode == PaymentMode.Cash ? "1010" : "1020";
                lines.Add(new(drAccountCode, 0, grandTotal)); // Cash refund to customer
            }

            // Reversal of COGS and Inventory (only for TrackStock items)
            if (cogsTotal > 0)
            {
                // Only stock-tracked lines contribute COGS, so this pair is added only when
                // something was restocked.
                lines.Add(new("1200", cogsTotal, 0));      // Debit Inventory (restock)
                lines.Add(new("5010", 0, cogsTotal));      // Credit COGS (reverse)
            }

            // The credit note's own id is passed as the reference so the journal entry can be
            // traced back to the credit note.
            var journal = await _accounting.PostJournalEntryAsync(new PostJournalRequest(
                original.BusinessId, original.BranchId, original.FinancialYearId,
                creditNote.InvoiceDate,
                VoucherType.CreditNote,
                Narration: $"Credit Note {cnNumber} against {original.InvoiceNumber}: {reason}",
                Lines: lines,
                ReferenceType: "SalesInvoice",
                ReferenceId: creditNote.Id,
                ReferenceNumber: cnNumber,
                CreatedByUserId: userId), ct);

            // The journal id is stored before the save, so the link is persisted in the same
            // SaveChangesAsync call.
            creditNote.JournalEntryId = journal.Id;

            // Log audit trail for returns
            _db.AuditLogs.Add(new AuditLog
            {
                BusinessId = original.BusinessId,
                UserId = userId,
                Action = "SalesReturnCreated",
                EntityName = "SalesInvoice",
                EntityId = creditNote.Id.ToString(),
                Details = $"Credit Note {cnNumber} for {grandTotal:N2} against {original.InvoiceNumber}."
            });

            // The save has to come before the commit so all tracked changes become part of the
            // transaction.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return creditNote;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Builds a debit note against a purchase invoice. It removes returned quantities from their
    /// batches, records negative stock movements, and posts a journal that reverses payables,
    /// inventory and input taxes. Unlike the sales return, the original's status is not checked.
    /// </summary>
    public async Task<PurchaseInvoice> CreatePurchaseReturnAsync(
        Guid originalPurchaseId,
        IReadOnlyList<ReturnLineInput> items,
        string reason,
        Guid? userId = null,
        CancellationToken ct = default)
    {
        // The input checks mirror the sales return, each with its own error code.
        if (items.Count == 0) throw new DomainException("PRET_NO_ITEMS", "Select at least one item to return.");
        if (string.IsNullOrWhiteSpace(reason)) throw new DomainException("PRET_REASON_REQUIRED", "Return reason is required.");

        var original = await _db.PurchaseInvoices
            .Include(p => p.Items)
            .Include(p => p.Supplier)
            .FirstOrDefaultAsync(p => p.Id == originalPurchaseId, ct)
            ?? throw new DomainException("PUR_NOT_FOUND", "Original purchase invoice not found.");

        var business = await _db.Businesses.FirstAsync(b => b.Id == original.BusinessId, ct);

        var tx = await _db.BeginTransactionAsync(ct);
        try
        {
            // Debit notes take their number from the purchase counter. For example, 7 becomes
            // DN-00007.
            var dnNumber = $"DN-{business.NextPurchaseNumber:D5}";
            business.NextPurchaseNumber++;

            var debitNote = new PurchaseInvoice
            {
                BusinessId = original.BusinessId,
                BranchId = original.BranchId,
                WarehouseId = original.WarehouseId,
                FinancialYearId = original.FinancialYearId,
                SupplierId = original.SupplierId,
                DocumentType = PurchaseDocumentType.DebitNote,
                Status = DocumentStatus.Finalized,
                PurchaseNumber = dnNumber,
                SupplierInvoiceNumber = original.SupplierInvoiceNumber,
                PurchaseDate = DateOnly.FromDateTime(DateTime.Today),
                PlaceOfSupplyStateCode = original.PlaceOfSupplyStateCode,
                IsInterState = original.IsInterState,
                Notes = "Purchase Return against " + original.PurchaseNumber + ": " + reason,
                CreatedByUserId = userId,
            };

            // The inventory credit collects the taxable amount of stock-tracked lines only.
            // Untracked lines remain in the taxable total and are credited separately further
            // down.
            decimal taxableTotal = 0, cgstTotal = 0, sgstTotal = 0, igstTotal = 0, cessTotal = 0, inventoryCredit = 0;

            foreach (var ret in items)
            {
                // As with sales, each return line matches the first original item with the same
                // product and is checked against that item's quantity.
                var origItem = original.Items.FirstOrDefault(i => i.ProductId == ret.ProductId)
                    ?? throw new DomainException("PRET_ITEM_NOT_FOUND", "Returned product was not on the original purchase.");

                if (ret.ReturnQuantity <= 0 || ret.ReturnQuantity > origItem.Quantity)
                    throw new DomainException("PRET_INVALID_QTY", $"Return quantity must be between 0 and {origItem.Quantity}.");

                var product = await _db.Products.FirstAsync(p => p.Id == origItem.ProductId, ct);
                var baseQty = await _inventory.ConvertToBaseUnitsAsync(product.Id, origItem.UnitId, ret.ReturnQuantity, ct);

                // Purchase lines are always treated as tax-exclusive at the original purchase
                // rate. GST applies whenever the business is GST-registered; the tax regime is not
                // checked here.
                var gstRes = _gst.CalculateLine(new GstLineInput(
                    ret.ReturnQuantity, origItem.PurchaseRate, origItem.DiscountPercent,
                    origItem.GstRatePercent, origItem.CessRatePercent, false,
                    business.IsGstRegistered, original.IsInterState, business.CurrencyPrecision));

                taxableTotal += gstRes.TaxableAmount;
                cgstTotal += gstRes.CgstAmount;
                sgstTotal += gstRes.SgstAmount;
                igstTotal += gstRes.IgstAmount;
                cessTotal += gstRes.CessAmount;

                if (product.TrackStock)
                {
                    inventoryCredit += gstRes.TaxableAmount;

                    // Reduce batch stock
                    if (origItem.StockBatchId != null)
                    {
                        var batch = await _db.StockBatches.FirstOrDefaultAsync(b => b.Id == origItem.StockBatchId.Value, ct);
                        if (batch != null)
                        {
                            // The batch must still hold at least the returned base quantity;
                            // otherwise an insufficient-stock error aborts the whole return. A
                            // batch that drops to exactly zero is marked exhausted.
                            if (batch.AvailableQuantity < baseQty) throw new InsufficientStockException(product.Id, product.Name, baseQty, batch.AvailableQuantity);
                            batch.AvailableQuantity -= baseQty;
                            if (batch.AvailableQuantity == 0) batch.Status = BatchStatus.Exhausted;
                            batch.UpdatedAtUtc = DateTime.UtcNow;
                        }
                    }

                    // The quantity is negated so the movement records stock leaving the warehouse.
                    // The original purchase rate is used as the unit cost.
                    await _inventory.RecordMovementAsync(new StockMovementRequest(
                        original.BusinessId, original.BranchId, original.WarehouseId,
                        product.Id, origItem.StockBatchId,
                        StockMovementType.PurchaseReturn,
                        -baseQty, origItem.PurchaseRate,
                        ReferenceType: "DebitNote", ReferenceId: debitNote.Id,
                        ReferenceNumber: dnNumber, Notes: "Return against " + original.PurchaseNumber,
                        UserId: userId, AllowNegativeStock: true), ct);
                }

                debitNote.Items.Add(new PurchaseItem
                {
                    PurchaseInvoiceId = debitNote.Id,
                    ProductId = product.Id,
                    UnitId = origItem.UnitId,
                    Quantity = ret.ReturnQuantity,
                    BaseQuantity = baseQty,
                    PurchaseRate = origItem.PurchaseRate,
                    TaxableAmount = gstRes.TaxableAmount,
                    CgstAmount = gstRes.CgstAmount,
                    SgstAmount = gstRes.SgstAmount,
                    IgstAmount = gstRes.IgstAmount,
                    CessAmount = gstRes.CessAmount,
                    LineTotal = gstRes.LineTotal,
                    StockBatchId = origItem.StockBatchId
                });
            }

            // Round-off is skipped under the US sales tax regime, so there the grand total is the
            // plain sum.
            var pretaxTotal = taxableTotal + cgstTotal + sgstTotal + igstTotal + cessTotal;
            decimal roundOff = 0, grandTotal = pretaxTotal;
            if (business.TaxRegime != TaxRegime.UsSalesTax)
            {
                roundOff = _gst.CalculateRoundOff(pretaxTotal, out grandTotal);
            }

            debitNote.TaxableAmount = taxableTotal;
            debitNote.CgstAmount = cgstTotal;
            debitNote.SgstAmount = sgstTotal;
            debitNote.IgstAmount = igstTotal;
            debitNote.CessAmount = cessTotal;
            debitNote.RoundOffAmount = roundOff;
            debitNote.GrandTotal = grandTotal;
            _db.PurchaseInvoices.Add(debitNote);

            // Post Debit Note financial entry
            var lines = new List<JournalLineRequest>
            {
                new("2010", grandTotal, 0, "Supplier", original.SupplierId) // Debit Accounts Payable
            };

            // Credit Inventory
            if (inventoryCredit > 0) lines.Add(new("1200", 0, inventoryCredit));

            // The part of the taxable total that belongs to untracked products is credited to a
            // separate account rather than to inventory.
            var inputTaxCredit = taxableTotal - inventoryCredit;
            if (inputTaxCredit > 0) lines.Add(new("5100", 0, inputTaxCredit));

            // Credit Taxes
            if (cgstTotal > 0) lines.Add(new("1310", 0, cgstTotal));
            // Each GST component is credited only when it is positive, which reverses the tax that
            // was claimed on the original purchase.
            if (sgstTotal > 0) lines.Add(new("1320", 0, sgstTotal));
            if (igstTotal > 0) lines.Add(new("1330", 0, igstTotal));
            if (cessTotal > 0) lines.Add(new("1340", 0, cessTotal));

            // Credit Round Off
            if (roundOff > 0) lines.Add(new("5900", 0, roundOff));
            else if (roundOff < 0) lines.Add(new("5900", Math.Abs(roundOff), 0));

            // Update Supplier balance
            if (original.Supplier != null) original.Supplier.CurrentBalance -= grandTotal;

            var journal = await _accounting.PostJournalEntryAsync(new PostJournalRequest(
                original.BusinessId, original.BranchId, original.FinancialYearId,
                debitNote.PurchaseDate,
                VoucherType.DebitNote,
                Narration: $"Debit Note {dnNumber} against {original.PurchaseNumber}: {reason}",
                Lines: lines,
                ReferenceType: "PurchaseInvoice",
                ReferenceId: debitNote.Id,
                ReferenceNumber: dnNumber,
                CreatedByUserId: userId), ct);

            // As with credit notes, the journal link is saved along with the debit note in the
            // same SaveChangesAsync.
            debitNote.JournalEntryId = journal.Id;

            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return debitNote;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Posts a two-line payment voucher straight through the accounting engine, with no transaction
    /// or SaveChangesAsync of its own here.
    /// </summary>
    public async Task<JournalEntry> PostExpenseVoucherAsync(
        Guid businessId, Guid branchId, Guid financialYearId,
        DateOnly date,
        decimal amount,
        PaymentMode paymentMode,
        string narration,
        Guid? userId = null,
        CancellationToken ct = default)
    {
        // Zero and negative amounts are rejected, so the debit and credit lines always carry one
        // positive amount.
        if (amount <= 0) throw new DomainException("EXP_INVALID_AMOUNT", "Expense amount must be greater than zero.");
        if (string.IsNullOrWhiteSpace(narration)) throw new DomainException("EXP_NARRATION_REQUIRED", "Narration is required.");

        // Only the Cash mode selects the cash account; every other payment mode falls through to
        // the bank account.
        var drAccount = paymentMode == PaymentMode.Cash ? "1010" : "1020"; // Cash or Bank

        // The trimmed narration serves both as the entry's narration and as each line's
        // description. No reference id is passed, only the reference type.
        return await _accounting.PostJournalEntryAsync(new PostJournalRequest(
            businessId, branchId, financialYearId, date,
            VoucherType.Payment,
            Narration: narration.Trim(),
            Lines:
            [
                new("5100", amount, 0, Description: narration.Trim()),       // Debit Expense
                new(drAccount, 0, amount, Description: narration.Trim())     // Credit Cash/Bank
            ],
            ReferenceType: "ExpenseVoucher",
            CreatedByUserId: userId), ct);
    }

    /// <summary>
    /// Returns up to the requested number of entries for one business, newest entry date first;
    /// entries on the same date are ordered by creation time, newest first. Lines and their
    /// accounts are loaded eagerly.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntry>> GetRecentJournalEntriesAsync(
        Guid businessId, int take = 50, CancellationToken ct = default)
        => await _db.JournalEntries
            .Include(j => j.Lines).ThenInclude(l => l.Account)
            .Where(j => j.BusinessId == businessId)
            .OrderByDescending(j => j.EntryDate).ThenByDescending(j => j.CreatedAtUtc)
            .Take(take).ToListAsync(ct);
}
