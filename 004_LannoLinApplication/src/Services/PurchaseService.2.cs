/*
 * Finalizes a supplier purchase inside one database transaction: it checks the request, looks up
 * the business and supplier, numbers the invoice, and then, for each line, computes GST, adds
 * stock-tracked quantities to inventory (optionally into a batch), and builds the invoice items.
 * It then totals the invoice, applies round-off under the India GST regime, records any upfront
 * payment, raises the supplier's balance, and posts one balanced purchase journal through the
 * accounting engine. The engines and the db context share the open transaction, and everything
 * becomes durable only at the final save and commit. A second method lists a business's recent
 * purchases.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>
/// Captures purchases from suppliers, increasing stock and booking accounting journals.
/// </summary>
public sealed class PurchaseService : IPurchaseService
{
    private readonly IEllaVanDbContext _db;
    private readonly IGstEngine _gst;
    private readonly IInventoryEngine _inventory;
    private readonly IAccountingEngine _accounting;
    /// <summary>
    /// Optional; when it is null, purchases are finalized without any licence check.
    /// </summary>
    private readonly ILicenseGate? _licenseGate;

    public PurchaseService(
        IEllaVanDbContext db,
        IGstEngine gst,
        IInventoryEngine inventory,
        IAccountingEngine accounting,
        ILicenseGate? licenseGate = null)
    {
        _db = db;
        _gst = gst;
        _inventory = inventory;
        _accounting = accounting;
        _licenseGate = licenseGate;
    }

    /// <inheritdoc />
    public async Task<PurchaseInvoice> FinalizePurchaseAsync(CreatePurchaseRequest request, CancellationToken ct = default)
    {
        // The licence check runs before any validation or database read, so a blocked caller is
        // rejected without touching data.
        if (_licenseGate is not null)
        {
            await _licenseGate.EnsureCanCreateTransactionsAsync(ct);
        }

        // An empty item list is rejected before the transaction opens, so no purchase number is
        // consumed.
        if (request.Items.Count == 0)
            throw new DomainException("PUR_NO_ITEMS", "Purchase must contain at least one item.");

        var business = await _db.Businesses.FirstOrDefaultAsync(b => b.Id == request.BusinessId, ct)
            ?? throw new DomainException("BIZ_NOT_FOUND", "Business not found.");
        // The supplier must belong to the requesting business; a supplier id from another business
        // is reported as not found.
        var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.BusinessId == request.BusinessId, ct)
            ?? throw new DomainException("SUP_NOT_FOUND", "Supplier not found.");

        // Every write below, including the batch saves, movements and journal, happens inside this
        // transaction; the commit is reached only if all of them succeed.
        var tx = await _db.BeginTransactionAsync(ct);
        try
        {
            // A supplier with no state code is treated as being in the business's own state. For
            // example, business "AA" with a blank supplier state gives "AA" and intra-state;
            // supplier "BB" gives inter-state, which the GST engine uses to split tax into IGST
            // rather than CGST and SGST.
            var stateCode = string.IsNullOrWhiteSpace(supplier.StateCode) ? business.StateCode : supplier.StateCode;
            var isInterState = !string.Equals(business.StateCode, stateCode, StringComparison.OrdinalIgnoreCase);

            // With prefix "PUR" and counter 42 this yields "PUR-00042" and moves the counter to
            // 43; D5 only pads, so 123456 prints in full. The increment is saved with the rest of
            // the transaction.
            var purchaseNumber = $"{business.PurchasePrefix}-{business.NextPurchaseNumber:D5}";
            business.NextPurchaseNumber++;

            var invoice = new PurchaseInvoice
            {
                BusinessId = request.BusinessId,
                BranchId = request.BranchId,
                WarehouseId = request.WarehouseId,
                FinancialYearId = request.FinancialYearId,
                SupplierId = request.SupplierId,
                DocumentType = PurchaseDocumentType.PurchaseInvoice,
                Status = DocumentStatus.Finalized,
                PurchaseNumber = purchaseNumber,
                SupplierInvoiceNumber = request.SupplierInvoiceNumber.Trim(),
                PurchaseDate = request.PurchaseDate,
                DueDate = request.DueDate,
                PlaceOfSupplyStateCode = stateCode,
                IsInterState = isInterState,
                FreightCharges = request.FreightCharges,
                OtherCharges = request.OtherCharges,
                Notes = request.Notes,
                CreatedByUserId = request.UserId
            };

            decimal subTotal = 0m, discountTotal = 0m, taxableTotal = 0m;
            decimal cgstTotal = 0m, sgstTotal = 0m, igstTotal = 0m, cessTotal = 0m;
            decimal inventoryAssetTotal = 0m;
            decimal nonStockExpenseTotal = 0m;

            // Each line adds its GST results to the running totals and puts its taxable amount
            // into exactly one of the inventory or non-stock buckets. Together those two buckets
            // equal taxableTotal, which the journal relies on.
            foreach (var line in request.Items)
            {
                var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == line.ProductId, ct)
                    ?? throw new DomainException("PROD_NOT_FOUND", "Product not found.");

                var baseQty = await _inventory.ConvertToBaseUnitsAsync(product.Id, line.UnitId, line.Quantity, ct);
                // The free quantity is converted only when positive; otherwise it counts as zero
                // base units.
                var freeBaseQty = line.FreeQuantity > 0 ? await _inventory.ConvertToBaseUnitsAsync(product.Id, line.UnitId, line.FreeQuantity, ct) : 0m;

                // Purchase rates are always treated as tax-exclusive, and GST is applied only when
                // the business is GST-registered.
                var gstResult = _gst.CalculateLine(new GstLineInput(
                    Quantity: line.Quantity,
                    UnitPrice: line.PurchaseRate,
                    DiscountPercent: line.DiscountPercent,
                    GstRatePercent: product.GstRatePercent,
                    CessRatePercent: product.CessRatePercent,
                    IsTaxInclusive: false,
                    IsGstApplicable: business.IsGstRegistered,
                    IsInterState: isInterState,
                    Precision: business.CurrencyPrecision));

                subTotal += gstResult.GrossAmount;
                discountTotal += gstResult.DiscountAmount;
                taxableTotal += gstResult.TaxableAmount;
                cgstTotal += gstResult.CgstAmount;
                sgstTotal += gstResult.SgstAmount;
                igstTotal += gstResult.IgstAmount;
                cessTotal += gstResult.CessAmount;

                Guid? batchId = null;
                if (product.TrackStock)
                {
                    inventoryAssetTotal += gstResult.TaxableAmount;

                    // Unit cost conversion based on converted stock quantities (base units)
                    decimal totalIncomingBase = baseQty + freeBaseQty;
                    // Free goods lower the unit cost because the taxable amount is spread over
                    // paid plus free units. For example, taxable 1000 over 100 paid and 25 free
                    // base units gives 1000 / 125 = 8.0000. A zero incoming quantity falls back to
                    // the line's purchase rate.
                    decimal effectiveBaseUnitCost = totalIncomingBase > 0
                        ? Math.Round(gstResult.TaxableAmount / totalIncomingBase, 4, MidpointRounding.AwayFromZero)
                        : line.PurchaseRate;

                    if (product.TrackBatches)
                    {
                        // A blank batch number is replaced by "B-", then the purchase date as
                        // yyyyMMdd, then the purchase number. Every blank-numbered line of the
                        // same product in this purchase therefore lands in the same batch.
                        var batchNo = string.IsNullOrWhiteSpace(line.BatchNumber)
                            ? $"B-{request.PurchaseDate:yyyyMMdd}-{purchaseNumber}"
                            : line.BatchNumber.Trim();

                        // A batch is matched by product, warehouse and batch number, so the same
                        // number in another warehouse is a separate batch.
                        var batch = await _db.StockBatches.FirstOrDefaultAsync(b => b.ProductId == product.Id && b.WarehouseId == request.WarehouseId && b.BatchNumber == batchNo, ct);
                        if (batch is null)
                        {
                            batch = new StockBatch
                            {
                                BusinessId = request.BusinessId,
                                ProductId = product.Id,
                                WarehouseId = request.WarehouseId,
                                BatchNumber = batchNo,
                                ManufacturingDate = line.ManufacturingDate,
                                ExpiryDate = line.ExpiryDate,
                                PurchaseDate = request.PurchaseDate,
                                SupplierId = request.SupplierId,
                                PurchaseCost = effectiveBaseUnitCost,
                                Mrp = line.Mrp > 0 ? line.Mrp : product.Mrp,
                                SellingPrice = product.SellingPrice,
                                QuantityReceived = totalIncomingBase,
                                FreeQuantity = freeBaseQty,
                                AvailableQuantity = totalIncomingBase,
                                Status = BatchStatus.Active
                            };
                            _db.StockBatches.Add(batch);
                            // The new batch is saved straight away, inside the open transaction,
                            // before its Id is read for the item and movement.
                            await _db.SaveChangesAsync(ct);
                        }
                        else
                        {
                            batch.QuantityReceived += totalIncomingBase;
                            batch.FreeQuantity += freeBaseQty;
                            batch.AvailableQuantity += totalIncomingBase;
                            // The cost of an existing batch is overwritten with this purchase's
                            // unit cost, not averaged with the earlier stock. Receiving stock also
                            // makes the batch active again.
                            batch.PurchaseCost = effectiveBaseUnitCost;
                            batch.Status = BatchStatus.Active;
                            batch.UpdatedAtUtc = DateTime.UtcNow;
                        }

                        batchId = batch.Id;
                    }

                    // The movement carries the total incoming base quantity, free units included,
                    // at the effective unit cost. Negative stock is disallowed.
                    await _inventory.RecordMovementAsync(new StockMovementRequest(
                        BusinessId: request.BusinessId,
                        BranchId: request.BranchId,
                        WarehouseId: request.WarehouseId,
                        ProductId: product.Id,
                        BatchId: batchId,
                        MovementType: StockMovementType.Purchase,
                        QuantityInBaseUnits: totalIncomingBase,
                        UnitCost: effectiveBaseUnitCost,
                        ReferenceType: nameof(PurchaseInvoice),
                        ReferenceId: invoice.Id,
                        ReferenceNumber: purchaseNumber,
                        Notes: $"Purchase from {supplier.Name}",
                        UserId: request.UserId,
                        AllowNegativeStock: false), ct);
                }
                else
                {
                    // Non-stock item (service or direct expense)
                    nonStockExpenseTotal += gstResult.TaxableAmount;
                }

                // The item keeps the batch number exactly as entered, which may be blank, while
                // StockBatchId points to the batch actually used.
                invoice.Items.Add(new PurchaseItem
                {
                    PurchaseInvoiceId = invoice.Id,
                    ProductId = product.Id,
                    UnitId = line.UnitId,
                    Quantity = line.Quantity,
                    FreeQuantity = line.FreeQuantity,
                    BaseQuantity = baseQty,
                    FreeBaseQuantity = freeBaseQty,
                    PurchaseRate = line.PurchaseRate,
                    Mrp = line.Mrp,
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
                    BatchNumber = line.BatchNumber,
                    ManufacturingDate = line.ManufacturingDate,
                    ExpiryDate = line.ExpiryDate,
                    StockBatchId = batchId
                });
            }

            // The discount has already been removed from the taxable amount, so subTotal is kept
            // on the invoice but takes no part in this total. Freight and other charges are added
            // untaxed.
            var invoiceGrossTotal = taxableTotal + cgstTotal + sgstTotal + igstTotal + cessTotal + request.FreightCharges + request.OtherCharges;
            decimal roundOff = 0m;
            decimal grandTotal = invoiceGrossTotal;

            // Round-off applies only to GST invoices; a US invoice keeps full decimal precision.
            if (business.TaxRegime == TaxRegime.IndiaGst)
            {
                // For any other regime, roundOff stays 0 and grandTotal equals the gross total.
                roundOff = _gst.CalculateRoundOff(invoiceGrossTotal, out grandTotal);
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
            // An overpayment is capped at the grand total. For example, grand total 1180 and paid
            // 1500 gives paid 1180 and balance 0.
            invoice.PaidAmount = Math.Min(request.PaidAmount, grandTotal);
            invoice.BalanceAmount = grandTotal - invoice.PaidAmount;

            _db.PurchaseInvoices.Add(invoice);

            // Journal lines:
            // Debit Inventory Account 1200 (Taxable purchases)
            // Debit Direct expenses 5100 (Any non-stock services/direct expenses taxable amount)
            // Debit Freight 5020 + OtherCharges
            // Debit Input CGST 1310, SGST 1320, IGST 1330, CESS 1340
            // Debit/Credit Round Off 5900
            // Pay/Credit Supplier 2010 (Balance)
            var journalLines = new List<JournalLineRequest>();

            // Each line is added only for a positive amount, so empty buckets leave no zero lines.
            // The debits sum to the gross total plus roundOff, and the credits below sum to paid
            // plus balance, which is grandTotal.
            if (inventoryAssetTotal > 0)
                journalLines.Add(new JournalLineRequest("1200", inventoryAssetTotal, 0, null, null, null));
            if (nonStockExpenseTotal > 0)
                journalLines.Add(new JournalLineRequest("5100", nonStockExpenseTotal, 0, null, null, null));
            if (request.FreightCharges + request.OtherCharges > 0)
                journalLines.Add(new JournalLineRequest("5020", request.FreightCharges + request.OtherCharges, 0, null, null, null));

            if (cgstTotal > 0) journalLines.Add(new JournalLineRequest("1310", cgstTotal, 0, null, null, null));
            if (sgstTotal > 0) journalLines.Add(new JournalLineRequest("1320", sgstTotal, 0, null, null, null));
            if (igstTotal > 0) journalLines.Add(new JournalLineRequest("1330", igstTotal, 0, null, null, null));
            if (cessTotal > 0) journalLines.Add(new JournalLineRequest("1340", cessTotal, 0, null, null, null));

            // A positive round-off is a debit and a negative one a credit, so the journal still
            // balances once the total is rounded.
            if (roundOff > 0)
                journalLines.Add(new JournalLineRequest("5900", roundOff, 0, null, null, null));
            else if (roundOff < 0)
                journalLines.Add(new JournalLineRequest("5900", 0, Math.Abs(roundOff), null, null, null));

            // Payment & Credit against supplier
            if (invoice.PaidAmount > 0)
            {
                // Cash payments credit one ledger, and every other payment mode credits the other.
                var cashBankLedger = request.PaymentMode == PaymentMode.Cash ? "1010" : "1020";
                journalLines.Add(new JournalLineRequest(cashBankLedger, 0, invoice.PaidAmount, null, null, null));

                // The payment is dated on the purchase date and tied to both the invoice and the
                // supplier.
                _db.PurchasePayments.Add(new PurchasePayment
                {
                    BusinessId = request.BusinessId,
                    PurchaseInvoiceId = invoice.Id,
                    SupplierId = supplier.Id,
                    PaymentDate = request.PurchaseDate,
                    PaymentMode = request.PaymentMode,
                    Amount = invoice.PaidAmount,
                    Notes = $"Payment on {purchaseNumber}"
                });
            }

            if (invoice.BalanceAmount > 0)
            {
                // The unpaid part is credited to the supplier ledger with the supplier as party.
                // The supplier's running balance rises by the same amount, so the two stay in
                // step.
                journalLines.Add(new JournalLineRequest("2010", 0, invoice.BalanceAmount, "Supplier", supplier.Id, null));
                supplier.CurrentBalance += invoice.BalanceAmount;
                supplier.UpdatedAtUtc = DateTime.UtcNow;
            }

            // The journal is posted under the purchase number and invoice id, so the voucher
            // traces back to this invoice.
            var journal = await _accounting.PostJournalEntryAsync(new PostJournalRequest(
                request.BusinessId, request.BranchId, request.FinancialYearId,
                request.PurchaseDate, VoucherType.Purchase, $"Purchase {purchaseNumber} from {supplier.Name}",
                journalLines, nameof(PurchaseInvoice), invoice.Id, purchaseNumber, request.UserId), ct);

            invoice.JournalEntryId = journal.Id;

            _db.AuditLogs.Add(new AuditLog
            {
                BusinessId = request.BusinessId,
                UserId = request.UserId,
                Action = "PurchaseFinalized",
                EntityName = nameof(PurchaseInvoice),
                EntityId = invoice.Id.ToString(),
                Details = $"Finalized Purchase {purchaseNumber} for {grandTotal:N2}."
            });

            // This single save persists the invoice, items, payment, supplier, business counter
            // and audit log. Only after it succeeds is the transaction committed.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            return invoice;
        }
        finally
        {
            // If any earlier step throws, the commit is skipped and the transaction is simply
            // disposed.
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PurchaseInvoice>> GetRecentPurchasesAsync(Guid businessId, int take = 100, CancellationToken ct = default)
        => await _db.PurchaseInvoices.Include(p => p.Supplier).Where(p => p.BusinessId == businessId)
            .OrderByDescending(p => p.PurchaseDate).ThenByDescending(p => p.CreatedAtUtc).Take(take).ToListAsync(ct);
}
