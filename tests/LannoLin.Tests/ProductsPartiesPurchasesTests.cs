/*
 * Covers products, parties and purchases as the Desktop pages use them. Shop creates goods at cost
 * 50 and price 100 with an optional batch and expiry, and adds parties by state. It also buys at a
 * fixed cost of 40 and lists the journal lines booked against a document. The tests check stored
 * values, stock and batch rows, and party balances. They also check the posted journals and the
 * error codes for forbidden users, bad input and unknown ids. Tax splitting follows the party's
 * state: same-state purchases split CGST and SGST, while a supplier in state 27 gets IGST.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using Xunit;

namespace LannoLin.Tests;

/// <summary>Product, party, purchase and sale calls in the forms the Desktop pages use.</summary>
internal static class Shop
{
    /// <summary>
    /// Arguments after the unit: HSN 3401, the tax rate, 0, cost 50, three prices of 100, minimum
    /// stock 2. A batched product passes the batch flag twice and gets an opening batch named
    /// "OPN-" followed by the SKU as given.
    /// </summary>
    public static async Task<Product> AddProductAsync(TestApp app, string sku, decimal opening = 0m, bool batches = false,
        DateOnly? expiry = null, decimal gst = 18m, bool exempt = false)
    {
        // The PCS unit is looked up per business, so the lookup fails if the business was seeded
        // without it.
        var unit = await app.Get<IEllaVanDbContext>().UnitsOfMeasure.FirstAsync(u => u.BusinessId == app.Ctx.Business.Id && u.Code == "PCS");
        return await app.Get<IProductService>().CreateProductAsync(new CreateProductRequest(
            app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id,
            "Item " + sku, sku, "", ProductType.Goods, unit.Id, "3401", gst, 0m, 50m, 100m, 100m, 100m, false, 2m,
            true, batches, batches, opening, batches ? "OPN-" + sku : null, expiry, exempt));
    }

    public static Task<Customer> AddCustomerAsync(TestApp app, string name, string? gstin, string state) =>
        app.Get<IPartyService>().CreateCustomerAsync(app.Ctx.Business.Id, name, "9811111111", gstin, "Addr", "", state);

    /// <summary>
    /// The supplier's name carries its state code, so two suppliers in different states never share
    /// a name.
    /// </summary>
    public static Task<Supplier> AddSupplierAsync(TestApp app, string state = "29") =>
        app.Get<IPartyService>().CreateSupplierAsync(app.Ctx.Business.Id, "Vendor " + state, "9822222222", null, "Addr", "", state);

    /// <summary>
    /// The cost is fixed at 40, not taken from the product. Any amount paid is cash, and the rest
    /// stays owed to the supplier.
    /// </summary>
    public static Task<PurchaseInvoice> BuyAsync(TestApp app, Guid supplierId, Product p, decimal qty, string? batch = null, DateOnly? expiry = null, decimal paid = 0m) =>
        app.Get<IPurchaseService>().FinalizePurchaseAsync(new CreatePurchaseRequest(
            app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id,
            supplierId, "SUP-1", Flows.Today, null, 0m, 0m, paid, PaymentMode.Cash, null,
            [new PurchaseLineInput(p.Id, p.BaseUnitId, qty, 0m, 40m, p.Mrp, 0m, batch, null, expiry)]));

    /// <summary>
    /// The sale is dated today as a tax invoice with no discount. The paid amount and mode decide
    /// how much stays due.
    /// </summary>
    public static CreateSaleRequest Sale(TestApp app, Guid customerId, decimal paid, PaymentMode mode, params SalesLineInput[] lines) => new(
        app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id,
        customerId, SalesDocumentType.TaxInvoice, Flows.Today, null, 0m, paid, mode, null, lines);

    /// <summary>
    /// Always sells at 100 with no discount, whatever price is stored on the product.
    /// </summary>
    public static SalesLineInput Line(Product p, decimal qty) => new(p.Id, p.BaseUnitId, qty, 100m, 0m);

    /// <summary>Journal lines of the entries referring to refId, as (account code, debit, credit).</summary>
    public static async Task<List<(string Code, decimal Dr, decimal Cr)>> JournalAsync(TestApp app, Guid refId) =>
        (await app.Get<IEllaVanDbContext>().JournalEntryLines.Where(l => l.JournalEntry.ReferenceId == refId)
            .Select(l => new { l.Account.Code, l.DebitAmount, l.CreditAmount }).ToListAsync())
            .Select(x => (x.Code, x.DebitAmount, x.CreditAmount)).OrderBy(x => x.Code).ToList();

    /// <summary>
    /// Finds the seeded admin by username; Single throws if there is none or more than one.
    /// </summary>
    public static async Task<Guid> AdminIdAsync(TestApp app) =>
        (await app.Get<IAuthorizationService>().GetUsersAsync(app.Ctx.Business.Id)).Single(u => u.Username == "admin").Id;
}

public sealed class ProductsPartiesPurchasesTests
{
    [Fact]
    public async Task ProductWithOpeningStockIsFoundUpdatedAndAdjustedByItsOwnerOnly()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var biz = app.Ctx.Business.Id;
        // Ten units of opening stock with a batch that expires in six months.
        var p = await Shop.AddProductAsync(app, "soap-1", 10m, batches: true, expiry: Flows.Today.AddMonths(6));
        var batch = await app.Get<IEllaVanDbContext>().StockBatches.SingleAsync(b => b.ProductId == p.Id);
        Assert.Equal(("OPN-soap-1", 10m), (batch.BatchNumber, batch.AvailableQuantity));
        // Opening stock at cost: 10 × 50 = 500, debited to 1200 and credited to 3090.
        Assert.Equal([("1200", 500m, 0m), ("3090", 0m, 500m)], await Shop.JournalAsync(app, p.Id));

        // The search is case-insensitive, and "SOAP" finds the product. Its SKU comes back
        // upper-cased even though it was created as "soap-1".
        var found = Assert.Single(await app.Get<IProductService>().SearchProductsAsync(biz, app.Ctx.DefaultWarehouse.Id, "SOAP"));
        Assert.Equal(("SOAP-1", 10m, true), (found.Sku, found.StockOnHand, found.TrackBatches));

        var admin = await Shop.AdminIdAsync(app);
        var roles = await app.Get<IAuthorizationService>().GetRolesAsync();
        // A user with the Cashier role, made by the admin, to check that editing and adjusting are
        // refused below.
        var cashier = await app.Get<IAuthorizationService>().CreateUserAsync(biz, "till", "Till One", "Till12345", roles.Single(r => r.Name == "Cashier").Id, admin);
        // Builds the same update for any acting user: selling price 120 and minimum level 5.
        UpdateProductRequest Edit(Guid user) => new(biz, p.Id, p.Name, "3401", 18m, 55m, 120m, 110m, 130m, 5m, false, user);
        var updated = await app.Get<IProductService>().UpdateProductAsync(Edit(admin));
        Assert.Equal((120m, 5m), (updated.SellingPrice, updated.MinimumStockLevel));

        // The movement type follows the sign of the change: zero or above is AdjustmentIn, below
        // zero is AdjustmentOut.
        Task Adjust(decimal delta, Guid user, string reason = "Count") => app.Get<IProductService>().AdjustStockAsync(biz, app.Ctx.DefaultBranch.Id,
            app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id, p.Id, delta,
            delta >= 0 ? StockMovementType.AdjustmentIn : StockMovementType.AdjustmentOut, reason, user);
        await Adjust(5m, admin);
        await Adjust(-3m, admin);
        // 10 + 5 − 3 = 12.
        Assert.Equal(12m, await Flows.StockAsync(app, p.Id));
        var adjustments = await app.Get<IEllaVanDbContext>().JournalEntries.Where(j => j.VoucherType == VoucherType.StockAdjustment)
            .SelectMany(j => j.Lines).Select(l => new { l.Account.Code, l.DebitAmount }).Where(l => l.DebitAmount > 0).ToListAsync();
        // The gain debits 1200 and the loss debits 5200, so the debit side of each adjustment
        // names one of these accounts.
        Assert.Equal(["1200", "5200"], adjustments.Select(a => a.Code).Order());

        Assert.Equal("AUTH_FORBIDDEN", (await Assert.ThrowsAsync<DomainException>(() => app.Get<IProductService>().UpdateProductAsync(Edit(cashier.Id)))).Code);
        Assert.Equal("AUTH_FORBIDDEN", (await Assert.ThrowsAsync<DomainException>(() => Adjust(1m, cashier.Id))).Code);
        Assert.Equal("INV_ADJ_REASON_REQUIRED", (await Assert.ThrowsAsync<DomainException>(() => Adjust(1m, admin, " "))).Code);
        // "SOAP-1" clashes with the stored "soap-1", so SKUs are unique regardless of case.
        Assert.Equal("PROD_DUPLICATE_SKU", (await Assert.ThrowsAsync<DomainException>(() => Shop.AddProductAsync(app, "SOAP-1"))).Code);
        await Assert.ThrowsAsync<InsufficientStockException>(() => Adjust(-50m, admin));
        // All five refused calls left the 12 units as they were.
        Assert.Equal(12m, await Flows.StockAsync(app, p.Id));
    }

    [Fact]
    public async Task GstCustomerTakesItsStateFromTheGstinAndPartiesAreEditedAndListed()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var biz = app.Ctx.Business.Id;
        var parties = app.Get<IPartyService>();
        const string gstin = "27aapcs1234k1z5";
        // The state code is read from the upper-cased GSTIN. If nothing can be read, it falls back
        // to the business's own state.
        var state = app.Get<IGstEngine>().ExtractStateCodeFromGstin(gstin.ToUpperInvariant()) ?? app.Ctx.Business.StateCode;
        var c = await Shop.AddCustomerAsync(app, "Mehta Stores", gstin, state);
        // The GSTIN is stored upper-cased, and its leading 27 became the state code.
        Assert.Equal(("27AAPCS1234K1Z5", "27"), (c.Gstin, c.StateCode));

        await parties.UpdateCustomerAsync(biz, c.Id, "Mehta Stores Pvt", "9833333333", c.Gstin, "New addr");
        var listed = await parties.GetCustomersAsync(biz);
        // The walk-in customer comes first in the list, and the last check below uses its id.
        Assert.True(listed[0].IsWalkIn);
        // "aapcs" matches the customer through its GSTIN, ignoring case, since the name does not
        // contain it.
        Assert.Equal("Mehta Stores Pvt", Assert.Single(await parties.GetCustomersAsync(biz, "aapcs")).Name);

        var s = await Shop.AddSupplierAsync(app);
        await parties.UpdateSupplierAsync(biz, s.Id, "Kumar Wholesale", "9844444444", "29ABCDE1234F1Z5", "Yard");
        Assert.Equal("29ABCDE1234F1Z5", Assert.Single(await parties.GetSuppliersAsync(biz, "kumar")).Gstin);

        Assert.Equal("CUST_WALKIN", (await Assert.ThrowsAsync<DomainException>(() => parties.UpdateCustomerAsync(biz, listed[0].Id, "X", null, null, null))).Code);
        Assert.Equal("CUST_NAME_REQUIRED", (await Assert.ThrowsAsync<DomainException>(() => Shop.AddCustomerAsync(app, " ", null, "29"))).Code);
        // A customer's id does not resolve as a supplier, so the update reports SUP_NOT_FOUND.
        Assert.Equal("SUP_NOT_FOUND", (await Assert.ThrowsAsync<DomainException>(() => parties.UpdateSupplierAsync(biz, c.Id, "X", null, null, null))).Code);
    }

    [Fact]
    public async Task UsTaxExemptCustomerKeepsItsCertificateUntilTheExemptionIsLifted()
    {
        await using var app = await TestApp.WithBusinessAsync(us: true);
        var biz = app.Ctx.Business.Id;
        var parties = app.Get<IPartyService>();
        var c = await parties.CreateCustomerAsync(biz, "City School", "5125550111", null, "2 Elm St", app.Ctx.Business.StateName,
            app.Ctx.Business.StateCode, 0m, isSalesTaxExempt: true, taxExemptionCertificate: " TX-EX-77 ");
        Assert.Equal((true, "TX-EX-77", "TX"), (c.IsSalesTaxExempt, c.TaxExemptionCertificate, c.StateCode));

        // Lifting the exemption clears the certificate even though one is passed again.
        await parties.UpdateCustomerAsync(biz, c.Id, "City School", "5125550111", null, "2 Elm St", isSalesTaxExempt: false, taxExemptionCertificate: "TX-EX-77");
        var listed = Assert.Single(await parties.GetCustomersAsync(biz, "school"));
        Assert.Equal((false, null), (listed.IsSalesTaxExempt, listed.TaxExemptionCertificate));
    }

    [Fact]
    public async Task PurchaseBooksInputGstBatchStockAndTheSupplierBalance()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var p = await Shop.AddProductAsync(app, "MED-1", batches: true);
        var s = await Shop.AddSupplierAsync(app);
        var expiry = Flows.Today.AddMonths(9);
        // Ten at 40 with a batch and expiry date; 100 is paid in cash.
        var pur = await Shop.BuyAsync(app, s.Id, p, 10m, "B-77", expiry, paid: 100m);

        // Same-state supply: 400 × 18% = 72, split 36 CGST and 36 SGST with no IGST. The total is
        // 472, and 472 − 100 paid leaves 372.
        Assert.Equal((36m, 36m, 0m, 472m, 372m), (pur.CgstAmount, pur.SgstAmount, pur.IgstAmount, pur.GrandTotal, pur.BalanceAmount));
        Assert.StartsWith("PUR-", pur.PurchaseNumber);
        var batch = await app.Get<IEllaVanDbContext>().StockBatches.SingleAsync(b => b.ProductId == p.Id);
        // The batch keeps the purchase line's number, expiry and cost.
        Assert.Equal(("B-77", (DateOnly?)expiry, 10m, 40m), (batch.BatchNumber, batch.ExpiryDate, batch.AvailableQuantity, batch.PurchaseCost));
        Assert.Equal(10m, await Flows.StockAsync(app, p.Id));
        Assert.Equal(372m, (await app.Get<IEllaVanDbContext>().Suppliers.SingleAsync(x => x.Id == s.Id)).CurrentBalance);
        // Stock 1200 is debited 400 and the input taxes 1310 and 1320 are debited 36 each. Cash
        // 1010 is credited with the 100 paid, and 2010 with the 372 still owed.
        Assert.Equal([("1010", 0m, 100m), ("1200", 400m, 0m), ("1310", 36m, 0m), ("1320", 36m, 0m), ("2010", 0m, 372m)],
            await Shop.JournalAsync(app, pur.Id));
        Assert.Equal(pur.Id, Assert.Single(await app.Get<IPurchaseService>().GetRecentPurchasesAsync(app.Ctx.Business.Id)).Id);

        // A supplier in state 27 makes the purchase inter-state.
        var other = await Shop.BuyAsync(app, (await Shop.AddSupplierAsync(app, "27")).Id, p, 1m);
        // Inter-state: 1 × 40 × 18% = 7.2, all as IGST with no CGST.
        Assert.Equal((0m, 7.2m), (other.CgstAmount, other.IgstAmount));
        // A product id passed as the supplier resolves to nothing, so the purchase is refused with
        // SUP_NOT_FOUND.
        Assert.Equal("SUP_NOT_FOUND", (await Assert.ThrowsAsync<DomainException>(() => Shop.BuyAsync(app, p.Id, p, 1m))).Code);
        var empty = await Assert.ThrowsAsync<DomainException>(() => app.Get<IPurchaseService>().FinalizePurchaseAsync(new CreatePurchaseRequest(
            app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id,
            s.Id, "X", Flows.Today, null, 0m, 0m, 0m, PaymentMode.Cash, null, [])));
        // A purchase with no lines is refused with PUR_NO_ITEMS.
        Assert.Equal("PUR_NO_ITEMS", empty.Code);
    }
}
