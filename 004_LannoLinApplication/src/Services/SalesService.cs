/*
 * Turns a sale request into a finalized invoice inside one database transaction. Each line is
 * priced through the GST engine, and stock is deducted through the inventory engine, per FEFO
 * batch when the product tracks batches. US businesses then get one jurisdiction-wide sales tax
 * pass, and the accumulated totals drive a journal voucher posted through the accounting engine.
 * Cancellation works backwards from a stored invoice: it returns stock at the unit cost the sale
 * recorded, reduces the customer's balance and reverses the linked journal entry. Held POS bills
 * are saved with Held status and approximate totals, with no tax engine, stock or journal work,
 * and can later be listed or deleted.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using LannoLin.Domain.Common;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Engines;

namespace LannoLin.Application.Services;

/// <summary>
/// Sales module service. Handles invoice creation, batch-wise inventory movement,
/// full double-entry journal posting, cancellations and held POS bills.
///
/// When a line item is allocated to multiple batches, one stock movement is
/// recorded per batch so that COGS is tracked at the per-batch purchase cost;
/// the SalesItem keeps the first batch and lists all batch numbers.
/// </summary>
public sealed class SalesService : ISalesService
{
    /// <summary>
    /// Context used for every read and write; each public write method calls SaveChangesAsync on it
    /// exactly once.
    /// </summary>
    private readonly IEllaVanDbContext _db;
    private readonly IGstEngine _gst;
    private readonly IInventoryEngine _inventory;
    private readonly IBatchAllocationEngine _batchEngine;
    private readonly IAccountingEngine _accounting;
    /// <summary>
    /// Optional; when null, FinalizeSaleAsync skips the license check entirely. Only
    /// FinalizeSaleAsync consults it, so holding and cancelling bills are not gated.
    /// </summary>
    private readonly ILicenseGate? _licenseGate;
    /// <summary>
    /// Never null after construction because the constructor falls back to a UsSalesTaxEngine; it
    /// is only called for businesses on the US sales tax regime.
    /// </summary>
    private readonly ISalesTaxEngine _salesTax;

    public SalesService(
        IEllaVanDbContext db,
        IGstEngine gst,
        IInventoryEngine inventory,
        IBatchAllocationEngine batchEngine,
        IAccountingEngine accounting,
        ILicenseGate? licenseGate = null,
        ISalesTaxEngine? salesTax = null)
    {
        _salesTax = salesTax ?? new UsSalesTaxEngine();
        _db = db;
        _gst = gst;
        _inventory = inventory;
        _batchEngine = batchEngine;
        _accounting = accounting;
        _licenseGate = licenseGate;
    }

    public async Task<SalesInvoice> FinalizeSaleAsync(CreateSaleRequest request, CancellationToken ct = default)
    {
        if (_licenseGate is not null)
        {
            // Runs before any validation or database read, so a blocked license stops the sale
            // before anything is touched.
            await _licenseGate.EnsureCanCreateTransactionsAsync(ct);
        }

        // Checked before any lookup, so an empty request never opens a transaction or advances the
        // invoice counter.
        if (request.Items.Count == 0)
        {
            throw new DomainException("SALE_NO_ITEMS", "Invoice must contain at least one item.");
        }

        var business = await _db.Businesses.FirstOrDefaultAsync(b => b.Id == request.BusinessId, ct)
            ?? throw new DomainException("BIZ_NOT_FOUND", "Business not found.");

        // The customer must belong to the same business; a customer id from another business is
        // reported as not found.
        var customer = await _db.Customers.FirstOrDefaultAsync(c => c.Id == request.CustomerId && c.BusinessId == request.BusinessId, ct)
            ?? throw new DomainException("CUST_NOT_FOUND", "Customer not found.");

        // Selects the tax path. When true, GST is switched off for every line and US sales tax is
        // computed once at the end; when false, no jurisdiction is loaded and the GST round-off
        // applies.
        var isUs = business.TaxRegime == TaxRegime.UsSalesTax;

        // US: resolve the sold-at location (explicit or the default location).
        SalesTaxJurisdiction? jurisdiction = null;
        if (isUs)
        {
            // An explicit jurisdiction must exist for this business or the sale fails. Without
            // one, the active default is preferred, with ties broken by name; if no active
            // jurisdiction exists the result is null and tax later uses SalesTaxRates.None.
            jurisdiction = request.SalesTaxJurisdictionId.HasValue
                ? await _db.SalesTaxJurisdictions.FirstOrDefaultAsync(j => j.Id == request.SalesTaxJurisdictionId.Value && j.BusinessId == request.BusinessId, ct)
                    ?? throw new DomainException("TAX_LOCATION_NOT_FOUND", "Sales tax location not found.")
                : await _db.SalesTaxJurisdictions.Where(j => j.BusinessId == request.BusinessId && j.IsActive)
                    .OrderByDescending(j => j.IsDefault).ThenBy(j => j.Name).FirstOrDefaultAsync(ct);
        }

        // Opened only after all lookups succeed, so not-found errors above leave nothing to roll
        // back; every write below, including the invoice counter bump, belongs to this
        // transaction.
        var tx = await _db.BeginTransactionAsync(ct);

        try
        {
            // For non-US sales the place of supply is the customer's state, falling back to the
            // business state when the customer has none, so a blank customer state makes the sale
            // intra-state. US sales use the jurisdiction's state, else the business state.
            var supplyStateCode = !isUs
                ? (string.IsNullOrWhiteSpace(customer.StateCode) ? business.StateCode : customer.StateCode)
                : (jurisdiction?.StateCode ?? business.StateCode);
            // Compared case-insensitively, so "ka" and "KA" count as the same state; always false
            // for US businesses.
            var isInterState = !isUs && !string.Equals(business.StateCode, supplyStateCode, StringComparison.OrdinalIgnoreCase);
            // A delivery challan never carries GST even for a registered business, and
            // unregistered or US businesses never produce GST documents.
            var isGstDoc = !isUs && business.IsGstRegistered
                && request.DocumentType is not SalesDocumentType.DeliveryChallan;
            // B2B requires both a GST document and a non-blank customer GSTIN.
            var isB2B = isGstDoc && !string.IsNullOrWhiteSpace(customer.Gstin);

            // Increment invoice sequence
            var invoiceNumber = $"{business.InvoicePrefix}-{business.NextInvoiceNumber:D5}";
            // The number is formatted from the counter before the increment and zero-padded to
            // five digits: prefix INV with counter 42 gives INV-00042 and leaves 43 for the next
            // sale. The new counter only reaches the database through the SaveChangesAsync at the
            // end of this method.
            business.NextInvoiceNumber += 1;

            // Status is Finalized from the start. The invoice's Id is passed to stock movements
            // and sales items before the invoice itself is added to the context.
            var invoice = new SalesInvoice
            {
                BusinessId = request.BusinessId,
                BranchId = request.BranchId,
                WarehouseId = request.WarehouseId,
                FinancialYearId = request.FinancialYearId,
                CustomerId = request.CustomerId,
                DocumentType = request.DocumentType,
                Status = DocumentStatus.Finalized,

                InvoiceNumber = invoiceNumber,
                InvoiceDate = request.InvoiceDate,
                DueDate = request.DueDate,
                PlaceOfSupplyStateCode = supplyStateCode,
                IsInterState = isInterState,
                IsB2B = isB2B,
                CustomerGstin = customer.Gstin,
                AdditionalCharges = request.AdditionalCharges,
                Notes = request.Notes,
                CreatedByUserId = request.UserId
            };

            // Running totals summed across lines; the invoice-level figures and journal amounts
            // come from these sums, not from re-reading the items.
            decimal subTotal = 0;
            decimal discountTotal = 0;
            decimal taxableTotal = 0;
            decimal cgstTotal = 0, sgstTotal = 0, igstTotal = 0, cessTotal = 0;
            decimal totalCogs = 0;

            // Filled in the same order as request.Items, and therefore as invoice.Items, which the
            // index-matched mirror loop after the line loop relies on.
            var usLines = new List<SalesTaxLineInput>();

            foreach (var line in request.Items)
            {
                // Looked up once per line, so a product repeated on two lines is priced and
                // deducted from stock separately for each.
                var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == line.ProductId, ct)
                    ?? throw new DomainException("PROD_NOT_FOUND", "Product not found.");

                // Converts the entered quantity into the product's base unit. The base quantity
                // drives stock deduction and is stored on the item, while the entered quantity and
                // unit price drive pricing.
                var baseQty = await _inventory.ConvertToBaseUnitsAsync(product.Id, line.UnitId, line.Quantity, ct);

                // 1. GST Calculation (no GST when the document is not a GST document).
                var gstResult = _gst.CalculateLine(new GstLineInput(
                    line.Quantity, line.UnitPrice, line.DiscountPercent,
                    product.GstRatePercent, product.CessRatePercent, product.IsTaxInclusive,
                    isGstDoc, isInterState, business.CurrencyPrecision));

                // Each US line passes the GST engine's taxable amount and a taxable flag that is
                // the inverse of the product's exemption; the engine's per-line result is copied
                // back later.
                if (isUs)
                {
                    // Tax-inclusive lines: gross back-calculated to taxable, added on at invoice level.
                    usLines.Add(new SalesTaxLineInput(gstResult.TaxableAmount, !product.IsSalesTaxExempt));
                }

                subTotal += gstResult.GrossAmount;
                discountTotal += gstResult.DiscountAmount;
                taxableTotal += gstResult.TaxableAmount;
                cgstTotal += gstResult.CgstAmount;
                sgstTotal += gstResult.SgstAmount;
                igstTotal += gstResult.IgstAmount;
                cessTotal += gstResult.CessAmount;

                // 2. Inventory Deduction (FEFO batches or general stock)
                decimal lineCogs = 0;
                // These stay null or false for products that do not track stock or batches, and
                // such lines add zero COGS.
                var primaryBatchId = (Guid?)null;
                var primaryBatchNo = (string?)null;
                var wasOverridden = false;

                if (product.TrackStock)
                {
                    if (product.TrackBatches)
                    {
                        // The base quantity is split across batches by earliest expiry relative to
                        // the invoice date, honouring an optional override batch and reason. The
                        // code then indexes the first allocation, so the result must be non-empty.
                        var allocations = await _batchEngine.AllocateFefoAsync(
                            product.Id, request.WarehouseId, baseQty, request.InvoiceDate,
                            line.OverrideBatchId, line.BatchOverrideReason, ct);

                        // Primary batch on the SalesItem header = first (preferred) batch.
                        primaryBatchId = allocations[0].Batch.Id;
                        // All allocated batch numbers are joined, so two batches give "B1, B2",
                        // while the batch id keeps only the first batch.
                        primaryBatchNo = string.Join(", ", allocations.Select(a => a.Batch.BatchNumber));
                        // Flagged when any single allocation was overridden.
                        wasOverridden = allocations.Any(a => a.WasOverridden);

                        foreach (var alloc in allocations)
                        {
                            // The quantity is negative because a sale is a stock-out. Each batch's
                            // own purchase cost is passed, so each movement's TotalCost is that
                            // batch's part of COGS. Negative stock is allowed only when the
                            // business setting permits it.
                            var batchMovement = await _inventory.RecordMovementAsync(new StockMovementRequest(
                                request.BusinessId, request.BranchId, request.WarehouseId,
                                product.Id, alloc.Batch.Id, StockMovementType.Sale,
                                -alloc.AllocatedQuantity, alloc.Batch.PurchaseCost,
                                "SalesInvoice", invoice.Id, invoiceNumber,
                                $"Sale to {customer.Name} (Batch {alloc.Batch.BatchNumber})",
                                request.UserId,
                                business.AllowNegativeStock), ct);

                            // Line COGS is the sum of every batch movement's TotalCost as the
                            // inventory engine reports it.
                            lineCogs += batchMovement.TotalCost;
                        }
                    }
                    else
                    {
                        // Stock without batch tracking is valued at the product's current purchase
                        // price, not a batch cost.
                        var movement = await _inventory.RecordMovementAsync(new StockMovementRequest(
                            request.BusinessId, request.BranchId, request.WarehouseId,
                            product.Id, null, StockMovementType.Sale,
                            -baseQty, product.PurchasePrice,
                            "SalesInvoice", invoice.Id, invoiceNumber,
                            "Sale to " + customer.Name,
                            request.UserId,
                            business.AllowNegativeStock), ct);

                        lineCogs += movement.TotalCost;
                    }
                }

                // Non-stock products contribute zero, so a sale made up only of such products
                // posts no COGS lines.
                totalCogs += lineCogs;

                // Quantity, unit and price are kept as entered, alongside BaseQuantity, which
                // CancelSaleAsync later returns to stock. CogsAmount is what the cancellation
                // divides to find its reversal unit cost.
                invoice.Items.Add(new SalesItem
                {
                    SalesInvoiceId = invoice.Id,
                    ProductId = product.Id,
                    UnitId = line.UnitId,
                    Quantity = line.Quantity,
                    BaseQuantity = baseQty,
                    UnitPrice = line.UnitPrice,
                    IsTaxInclusive = product.IsTaxInclusive,
                    DiscountPercent = line.DiscountPercent,
                    DiscountAmount = gstResult.DiscountAmount,
                    HsnSacCode = product.HsnSacCode,
                    GstRatePercent = product.GstRatePercent,
                    CessRatePercent = product.CessRatePercent,
                    TaxableAmount = gstResult.TaxableAmount,
                    CgstAmount = gstResult.CgstAmount,
                    SgstAmount = gstResult.SgstAmount,
                    IgstAmount = gstResult.IgstAmount,
                    CessAmount = gstResult.CessAmount,
                    LineTotal = gstResult.LineTotal,
                    CogsAmount = lineCogs,
                    StockBatchId = primaryBatchId,
                    BatchNumber = primaryBatchNo,
                    WasBatchOverridden = wasOverridden,
                    BatchOverrideReason = line.BatchOverrideReason
                });
            }

            // US sales tax — a single jurisdiction-wide calculation over the taxable lines.
            var salesTax = 0m;
            if (isUs)
            {
                // With no jurisdiction the rates are SalesTaxRates.None. Otherwise the state,
                // county, city and special rates go to the engine, which returns the per-component
                // amounts stored below.
                var rates = jurisdiction is null
                    ? SalesTaxRates.None
                    : new SalesTaxRates(jurisdiction.StateRatePercent, jurisdiction.CountyRatePercent,
                        jurisdiction.CityRatePercent, jurisdiction.SpecialRatePercent);

                // Either a per-sale exemption flag on the request or a standing customer exemption
                // makes the whole invoice exempt.
                var exempt = request.IsTaxExemptSale || customer.IsSalesTaxExempt;
                var taxResult = _salesTax.CalculateInvoice(usLines, rates, exempt, business.CurrencyPrecision);

                // Mirror the engine's per-line decisions onto the persisted lines.
                var lineIdx = 0;
                foreach (var saleItem in invoice.Items)
                {
                    // Index-matched with invoice.Items, relying on the engine returning one line
                    // result per input, in input order. The GST engine's LineTotal is overwritten
                    // here with the sales tax engine's value.
                    var ln = taxResult.Lines[lineIdx++];
                    saleItem.IsSalesTaxable = ln.IsTaxable;
                    saleItem.SalesTaxAmount = ln.TaxAmount;
                    saleItem.LineTotal = ln.LineTotal;
                }

                salesTax = taxResult.TotalTax;

                invoice.SalesTaxJurisdictionId = jurisdiction?.Id;
                invoice.SalesTaxJurisdictionName = jurisdiction?.Name;
                invoice.SalesTaxRatePercent = taxResult.RatePercent;
                invoice.SalesTaxAmount = taxResult.TotalTax;
                invoice.StateTaxAmount = taxResult.StateTax;
                invoice.CountyTaxAmount = taxResult.CountyTax;
                invoice.CityTaxAmount = taxResult.CityTax;
                invoice.SpecialTaxAmount = taxResult.SpecialTax;
                invoice.ExemptSalesAmount = taxResult.ExemptAmount;
                invoice.IsTaxExemptSale = exempt;
                // A certificate is kept only for exempt sales. A non-blank certificate on the
                // request wins and is trimmed; otherwise the customer's stored certificate is
                // used. Non-exempt sales store null.
                invoice.TaxExemptionCertificate = exempt
                    ? (string.IsNullOrWhiteSpace(request.TaxExemptionCertificate)
                        ? customer.TaxExemptionCertificate
                        : request.TaxExemptionCertificate.Trim())
                    : null;
            }

            // Round off
            var rawTotal = taxableTotal + cgstTotal + sgstTotal + igstTotal + cessTotal + salesTax + request.AdditionalCharges;

            decimal grandTotal;
            decimal roundOff;
            if (isUs)
            {
                // US amounts round to business precision — no round-off line.
                grandTotal = Math.Round(rawTotal, business.CurrencyPrecision, MidpointRounding.AwayFromZero);
                roundOff = 0;
            }
            else
            {
                // The GST engine sets both the rounded grand total (out parameter) and the
                // adjustment (return value). The sign of the adjustment decides which side of the
                // round-off account is posted below.
                roundOff = _gst.CalculateRoundOff(rawTotal, out grandTotal);
            }

            invoice.SubTotal = subTotal;
            invoice.DiscountAmount = discountTotal;
            invoice.TaxableAmount = taxableTotal;
            invoice.CgstAmount = cgstTotal;
            invoice.SgstAmount = sgstTotal;
            invoice.IgstAmount = igstTotal;
            invoice.CessAmount = cessTotal;
            invoice.RoundOffAmount = roundOff;
            invoice.GrandTotal = grandTotal;
            // Overpayment is clamped to the grand total. A total of 1180 with 1500 paid stores
            // 1180 paid and a 0 balance; 500 paid leaves a 680 balance.
            invoice.PaidAmount = Math.Min(request.PaidAmount, grandTotal);
            invoice.BalanceAmount = grandTotal - invoice.PaidAmount;
            invoice.TotalCogs = totalCogs;

            // Added only after all totals are set; nothing reaches the database until
            // SaveChangesAsync below.
            _db.SalesInvoices.Add(invoice);

            // 3. Post Double-Entry Journal Voucher
            var lines = new List<JournalLineRequest>();

            // Debit Cash/Bank/Receivable
            if (invoice.PaidAmount > 0)
            {
                // Cash uses account code 1010 and every other payment mode uses 1020.
                var paymentAccountCode = request.PaymentMode == PaymentMode.Cash ? "1010" : "1020";
                lines.Add(new JournalLineRequest(paymentAccountCode, invoice.PaidAmount, 0));

                // A payment record is created only for the clamped paid amount, and it is dated on
                // the invoice date.
                _db.SalesPayments.Add(new SalesPayment
                {
                    BusinessId = request.BusinessId,
                    SalesInvoiceId = invoice.Id,
                    CustomerId = customer.Id,
                    PaymentDate = request.InvoiceDate,
                    PaymentMode = request.PaymentMode,
                    Amount = invoice.PaidAmount,
                    Notes = "Payment on " + invoiceNumber
                });
            }

            if (invoice.BalanceAmount > 0)
            {
                // The unpaid part is debited to code 1100, tagged with the customer as party;
                // CancelSaleAsync later searches for exactly these lines. The customer's running
                // balance grows by the same amount.
                lines.Add(new JournalLineRequest("1100", invoice.BalanceAmount, 0, "Customer", customer.Id));
                customer.CurrentBalance += invoice.BalanceAmount;
                customer.UpdatedAtUtc = DateTime.UtcNow;
            }

            // Credit Revenue
            var revenueTotal = taxableTotal + request.AdditionalCharges;
            // Additional charges are credited together with the taxable value in this one revenue
            // line, not on a separate line.
            if (revenueTotal > 0)
            {
                lines.Add(new JournalLineRequest("4010", 0, revenueTotal));
            }

            // Credit Taxes
            if (cgstTotal > 0) lines.Add(new JournalLineRequest("2110", 0, cgstTotal));
            if (sgstTotal > 0) lines.Add(new JournalLineRequest("2120", 0, sgstTotal));
            if (igstTotal > 0) lines.Add(new JournalLineRequest("2130", 0, igstTotal));
            if (cessTotal > 0) lines.Add(new JournalLineRequest("2140", 0, cessTotal));
            if (salesTax > 0) lines.Add(new JournalLineRequest("2150", 0, salesTax));

            // Round Off
            if (roundOff > 0) lines.Add(new JournalLineRequest("5900", 0, roundOff));
            else if (roundOff < 0) lines.Add(new JournalLineRequest("5900", Math.Abs(roundOff), 0));

            // COGS & Inventory Valuation
            if (totalCogs > 0)
            {
                // COGS is recognised in the same voucher as the revenue, moving the total cost
                // from code 1200 to 5010.
                lines.Add(new JournalLineRequest("5010", totalCogs, 0));
                lines.Add(new JournalLineRequest("1200", 0, totalCogs));
            }

            // Posted inside the same transaction before SaveChangesAsync; the returned entry's id
            // links the invoice to it for later reversal.
            var jv = await _accounting.PostJournalEntryAsync(new PostJournalRequest(
                request.BusinessId, request.BranchId, request.FinancialYearId,
                request.InvoiceDate, VoucherType.Sales,
                "Sales Invoice " + invoiceNumber + " to " + customer.Name,
                lines, "SalesInvoice", invoice.Id, invoiceNumber,
                request.UserId), ct);

            invoice.JournalEntryId = jv.Id;

            _db.AuditLogs.Add(new AuditLog
            {
                BusinessId = request.BusinessId,
                UserId = request.UserId,
                Action = "SaleFinalized",
                EntityName = "SalesInvoice",
                EntityId = invoice.Id.ToString(),
                Details = $"Finalized Invoice {invoiceNumber} for {grandTotal:N2} (COGS: {totalCogs:N2})."
            });

            // This single save persists the invoice, its items, the payment, the customer and
            // business changes, and the audit row together; the commit follows only if the save
            // succeeds.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            return invoice;
        }
        finally
        {
            // If anything above throws, the transaction is disposed without reaching the commit.
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Cancels (voids) a sales invoice and reverses what it did:
    /// its stock-out movements are reversed (base units return to the recorded
    /// batch, or the product's general stock for untracked lines), the customer's
    /// outstanding balance is reduced, and the linked journal entry is reversed.
    ///
    /// Guards:
    /// - Already cancelled invoices and credit notes cannot be cancelled.
    /// - Customer receivable debits on the invoice's journal entry must not exceed
    ///   the outstanding balance.
    /// </summary>
    public async Task<SalesInvoice> CancelSaleAsync(Guid salesInvoiceId, string reason, Guid? userId = null, CancellationToken ct = default)
    {
        // The reason is mandatory. It is stored trimmed on the invoice, but the untrimmed text
        // goes into the movement notes, the journal narration and the audit log.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new DomainException("SALE_CANCEL_REASON_REQUIRED", "A cancellation reason is required.");
        }

        // Items and customer are loaded with the invoice because the loop returns each item's
        // stock and the customer's balance is edited in place.
        var invoice = await _db.SalesInvoices
            .Include(i => i.Items)
            .Include(i => i.Customer)
            .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, ct)
            ?? throw new DomainException("SALE_NOT_FOUND", "Sales invoice not found.");

        // A repeated cancellation is rejected, so stock and balances are reversed at most once per
        // invoice through this method.
        if (invoice.Status == DocumentStatus.Cancelled)
        {
            throw new DomainException("SALE_ALREADY_CANCELLED", "Invoice is already cancelled.");
        }

        if (invoice.DocumentType == SalesDocumentType.CreditNote)
        {
            throw new DomainException("SALE_CANCEL_CREDIT_NOTE", "Credit notes cannot be cancelled.");
        }

        // The check is skipped when the invoice has no journal entry or its customer is not
        // loaded.
        if (invoice.JournalEntryId.HasValue && invoice.Customer is not null)
        {
            // Customer receivable debits on the invoice's own journal entry.
            var receipts = await _db.JournalEntryLines
                .Where(l => l.JournalEntryId == invoice.JournalEntryId.Value
                            && l.PartyId == invoice.CustomerId
                            && l.Account.Code == "1100")
                .Select(l => l.DebitAmount)
                .ToListAsync(ct);

            // The sum of those debits is compared with the balance still outstanding. A debit of
            // 680 with 680 outstanding passes, while 680 against a remaining 200 is rejected. An
            // empty list sums to zero and passes.
            if (receipts.Sum() > invoice.BalanceAmount)
            {
                throw new DomainException(
                    "SALE_CANCEL_PAID",
                    "Payments were received against " + invoice.InvoiceNumber + ". Issue a credit note in Returns & Transfers instead of cancelling.");
            }
        }

        // All guards run before the transaction opens, so a rejected cancellation changes nothing.
        var tx = await _db.BeginTransactionAsync(ct);
        try
        {
            invoice.Status = DocumentStatus.Cancelled;
            invoice.CancellationReason = reason.Trim();
            invoice.UpdatedAtUtc = DateTime.UtcNow;

            // Unwind the customer's outstanding receivable.
            if (invoice.BalanceAmount > 0 && invoice.Customer is not null)
            {
                // Subtracts the stored balance, undoing the increase made when the sale was
                // finalized.
                invoice.Customer.CurrentBalance -= invoice.BalanceAmount;
                invoice.Customer.UpdatedAtUtc = DateTime.UtcNow;
            }

            foreach (var item in invoice.Items)
            {
                // FirstAsync throws if the product no longer exists, which aborts the whole
                // cancellation before the commit.
                var product = await _db.Products.FirstAsync(p => p.Id == item.ProductId, ct);
                if (!product.TrackStock)
                {
                    // Non-stock items had no movement at sale time, so none is reversed.
                    continue;
                }

                // Return the units to the batch they were drawn from.
                if (item.StockBatchId.HasValue)
                {
                    // The whole base quantity goes back to the single batch id stored on the item.
                    // A missing batch is skipped, but the movement below is still recorded.
                    var batch = await _db.StockBatches.FirstOrDefaultAsync(b => b.Id == item.StockBatchId.Value, ct);
                    if (batch is not null)
                    {
                        batch.AvailableQuantity += item.BaseQuantity;
                        // The status is reset to Active whatever it was before, so a batch emptied
                        // by this sale becomes available again.
                        batch.Status = BatchStatus.Active;
                        batch.UpdatedAtUtc = DateTime.UtcNow;
                    }
                }

                // Post the inventory reversal at the same unit cost the original
                // sale consumed, so the item ledger opposes its own sale row.
                var reverseUnitCost = item.BaseQuantity > 0
                    ? item.CogsAmount / item.BaseQuantity
                    : product.PurchasePrice;

                // A positive quantity restores stock. It is recorded with negative stock
                // disallowed, under a cancellation source type that references the invoice id.
                await _inventory.RecordMovementAsync(new StockMovementRequest(
                    invoice.BusinessId, invoice.BranchId, invoice.WarehouseId,
                    item.ProductId, item.StockBatchId, StockMovementType.CancellationReversal,
                    item.BaseQuantity, reverseUnitCost,
                    "SalesCancellation", invoice.Id, invoice.InvoiceNumber,
                    "Cancelled " + invoice.InvoiceNumber + ": " + reason,
                    userId, false), ct);
            }

            if (invoice.JournalEntryId.HasValue)
            {
                // The reversal is dated today by the local clock, not on the invoice date.
                await _accounting.ReverseJournalEntryAsync(
                    invoice.JournalEntryId.Value,
                    DateOnly.FromDateTime(DateTime.Today),
                    "Cancelled " + invoice.InvoiceNumber + ": " + reason,
                    userId, ct);
            }

            _db.AuditLogs.Add(new AuditLog
            {
                BusinessId = invoice.BusinessId,
                UserId = userId,
                Action = "SaleCancelled",
                EntityName = "SalesInvoice",
                EntityId = invoice.Id.ToString(),
                Details = "Cancelled Invoice " + invoice.InvoiceNumber + ". Reason: " + reason
            });

            // The status change, balance, batch updates, movements and audit entry are persisted
            // by this single save and then committed together.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            return invoice;
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns up to take invoices of any status, including held and cancelled ones, newest invoice
    /// date first with creation time breaking ties; take defaults to 100.
    /// </summary>
    public async Task<IReadOnlyList<SalesInvoice>> GetRecentSalesAsync(Guid businessId, int take = 100, CancellationToken ct = default)
    {
        return await _db.SalesInvoices
            .Include(s => s.Customer)
            .Where(s => s.BusinessId == businessId)
            .OrderByDescending(s => s.InvoiceDate)
            .ThenByDescending(s => s.CreatedAtUtc)
            .Take(take)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns null for an unknown id; loads items with their products, plus payments and customer,
    /// for one invoice.
    /// </summary>
    public Task<SalesInvoice?> GetSaleWithDetailsAsync(Guid salesInvoiceId, CancellationToken ct = default)
    {
        return _db.SalesInvoices
            .Include(s => s.Customer)
            .Include(s => s.Items).ThenInclude(i => i.Product)
            .Include(s => s.Payments)
            .FirstOrDefaultAsync(s => s.Id == salesInvoiceId, ct);
    }
    /// <summary>
    /// Creates a held POS bill (resumed later).
    /// </summary>
    public async Task<SalesInvoice> HoldSaleAsync(CreateSaleRequest request, CancellationToken ct = default)
    {
        // An empty bill is rejected before anything is built.
        if (request.Items.Count == 0)
        {
            throw new DomainException("SALE_NO_ITEMS", "Cannot hold an empty bill.");
        }

        // Held bills bypass the tax engines, stock, payments and journals; Held status is what
        // GetHeldSalesAsync and DeleteHeldSaleAsync filter on. The number is HOLD- plus the UTC
        // time to the second, so two holds made in the same second share a number.
        var held = new SalesInvoice
        {
            BusinessId = request.BusinessId,
            BranchId = request.BranchId,
            WarehouseId = request.WarehouseId,
            FinancialYearId = request.FinancialYearId,
            CustomerId = request.CustomerId,
            DocumentType = request.DocumentType,
            Status = DocumentStatus.Held,
            InvoiceNumber = $"HOLD-{DateTime.UtcNow:yyyyMMddHHmmss}",
            InvoiceDate = request.InvoiceDate,
            Notes = request.Notes,
            CreatedByUserId = request.UserId
        };

        decimal total = 0;
        foreach (var line in request.Items)
        {
            // FirstAsync throws when a product id is unknown, unlike the DomainException raised
            // when finalizing.
            var product = await _db.Products.FirstAsync(p => p.Id == line.ProductId, ct);
            // The line total is quantity times price less a percentage discount, with no tax: 3 at
            // 100 with 10 percent gives 270.
            var lineTotal = line.Quantity * line.UnitPrice * (1m - line.DiscountPercent / 100m);
            total += lineTotal;

            held.Items.Add(new SalesItem
            {
                SalesInvoiceId = held.Id,
                ProductId = line.ProductId,
                UnitId = line.UnitId,
                Quantity = line.Quantity,
                BaseQuantity = line.Quantity, // approximation during hold
                UnitPrice = line.UnitPrice,
                IsTaxInclusive = product.IsTaxInclusive,
                DiscountPercent = line.DiscountPercent,
                GstRatePercent = product.GstRatePercent,
                LineTotal = Math.Round(lineTotal, 2)
            });
        }
        // The grand total rounds the unrounded sum to two places, not to business precision, so it
        // can differ by a cent from the sum of the rounded line totals.
        held.GrandTotal = Math.Round(total, 2);

        _db.SalesInvoices.Add(held);
        // Saved without an explicit transaction, since only this invoice and its items are
        // written.
        await _db.SaveChangesAsync(ct);

        return held;
    }

    /// <summary>
    /// Gets all held bills for resume.
    /// </summary>
    public async Task<IReadOnlyList<SalesInvoice>> GetHeldSalesAsync(Guid businessId, CancellationToken ct = default)
    {
        // Returns only Held rows of the business, newest first, with customer and product data
        // loaded for resuming.
        return await _db.SalesInvoices
            .Include(s => s.Customer)
            .Include(s => s.Items).ThenInclude(i => i.Product)
            .Where(s => s.BusinessId == businessId && s.Status == DocumentStatus.Held)
            .OrderByDescending(s => s.CreatedAtUtc)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Deletes a held bill (e.g. when resuming or cancelling).
    /// </summary>
    public async Task DeleteHeldSaleAsync(Guid heldInvoiceId, CancellationToken ct = default)
    {
        // The filter includes Held status, so finalized or cancelled invoices are never removed
        // here.
        var held = await _db.SalesInvoices
            .Include(s => s.Items)
            .FirstOrDefaultAsync(s => s.Id == heldInvoiceId && s.Status == DocumentStatus.Held, ct);

        if (held is null)
        {
            // An unknown id, or an invoice that is not held, is ignored without raising an error.
            return;
        }

        // Items are removed explicitly, along with the invoice, in the same save.
        _db.SalesItems.RemoveRange(held.Items);
        _db.SalesInvoices.Remove(held);
        await _db.SaveChangesAsync(ct);
    }
}
