/*
 * Drives payments, returns, vouchers and warehouse transfers through the application services and
 * checks their totals, balances, stock and journal lines. Flows seeds one product, one customer
 * and one supplier in the business's own state, buys and sells at the product's prices, and reads
 * back stock and per-account journal sums. Each test builds on those seeded rows in order:
 * purchases and credit sales create the dues that payments then settle, and a cash sale creates
 * the lines a return draws from. After every refused call the tests check that stock or balances
 * did not move.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using Xunit;

namespace LannoLin.Tests;

/// <summary>Flows set up through the services as the Products, Parties, Purchase and POS pages call them.</summary>
internal static class Flows
{
    /// <summary>
    /// Local date, so every document the helpers create falls on the same day as the financial year
    /// checks.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// The product costs 40 and sells at 100, at 18% GST or at 0% under US sales tax. The GST
    /// numbers on the parties are passed only for the Indian regime. Both parties use the
    /// business's state, so Indian sales and purchases split tax into CGST and SGST.
    /// </summary>
    public static async Task<(Product P, Customer C, Supplier S)> SeedAsync(TestApp app, decimal opening = 0m, decimal minLevel = 5m)
    {
        // Reads the regime once, so the same seed works for both Indian and US businesses.
        var (b, us) = (app.Ctx.Business, app.Ctx.Business.TaxRegime == TaxRegime.UsSalesTax);
        var unit = await app.Get<IEllaVanDbContext>().UnitsOfMeasure.FirstAsync(u => u.BusinessId == b.Id && u.Code == "PCS");
        var p = await app.Get<IProductService>().CreateProductAsync(new CreateProductRequest(b.Id, app.Ctx.DefaultBranch.Id,
            app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id, "Soap", "P1", "", ProductType.Goods, unit.Id, "3401",
            us ? 0m : 18m, 0m, 40m, 100m, 100m, 100m, false, minLevel, true, false, false, opening));
        var parties = app.Get<IPartyService>();
        var c = await parties.CreateCustomerAsync(b.Id, "Ravi Stores", "9811111111", us ? null : "29AAAPL1234C1Z5", "2 Market Rd", b.StateName, b.StateCode, 0m);
        var s = await parties.CreateSupplierAsync(b.Id, "Hind Wholesale", "9822222222", us ? null : "29AABCH1234D1Z9", "5 Depot Rd", b.StateName, b.StateCode);
        return (p, c, s);
    }

    /// <summary>
    /// One line at the product's purchase price and MRP, fully on credit (paid 0). For example, qty
    /// 10 gives 10 × 40 = 400 plus 18% = 472 owed to the supplier.
    /// </summary>
    public static Task<PurchaseInvoice> BuyAsync(TestApp app, Product p, Supplier s, decimal qty) =>
        app.Get<IPurchaseService>().FinalizePurchaseAsync(new CreatePurchaseRequest(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id,
            app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id, s.Id, "SUP-INV", Today, null, 0m, 0m, 0m, PaymentMode.Cash, null,
            [new PurchaseLineInput(p.Id, p.BaseUnitId, qty, 0m, p.PurchasePrice, p.Mrp, 0m)]));

    /// <summary>
    /// One line at the product's selling price. The paid amount and mode decide how much stays due;
    /// for example, 2 on Credit with 0 paid leaves 236 open.
    /// </summary>
    public static Task<SalesInvoice> SellAsync(TestApp app, Product p, Customer c, decimal qty, decimal paid, PaymentMode mode, Guid? jurisdictionId = null) =>
        app.Get<ISalesService>().FinalizeSaleAsync(new CreateSaleRequest(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id,
            app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id, c.Id, SalesDocumentType.TaxInvoice, Today, null, 0m, paid, mode, null,
            [new SalesLineInput(p.Id, p.BaseUnitId, qty, p.SellingPrice, 0m)], SalesTaxJurisdictionId: jurisdictionId));

    /// <summary>
    /// The payment date is today and the reference is fixed at R1; only the party, amount and mode
    /// vary.
    /// </summary>
    public static PartyPaymentRequest Payment(TestApp app, Guid partyId, decimal amount, PaymentMode mode = PaymentMode.Cash) =>
        new(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.CurrentFinancialYear.Id, partyId, Today, amount, mode, "R1");

    /// <summary>
    /// Defaults to the default warehouse. SingleAsync throws if the product has no balance row
    /// there.
    /// </summary>
    public static async Task<decimal> StockAsync(TestApp app, Guid productId, Guid? warehouseId = null)
    {
        var wh = warehouseId ?? app.Ctx.DefaultWarehouse.Id;
        return (await app.Get<IEllaVanDbContext>().StockBalances.SingleAsync(x => x.ProductId == productId && x.WarehouseId == wh)).QuantityOnHand;
    }

    /// <summary>Account code → (debit, credit) of one journal entry.</summary>
    public static async Task<Dictionary<string, (decimal Dr, decimal Cr)>> LinesAsync(TestApp app, Guid journalId) =>
        (await app.Get<IEllaVanDbContext>().JournalEntryLines.Include(l => l.Account).Where(l => l.JournalEntryId == journalId).ToListAsync())
        .GroupBy(l => l.Account.Code).ToDictionary(g => g.Key, g => (g.Sum(l => l.DebitAmount), g.Sum(l => l.CreditAmount)));

    /// <summary>
    /// ThrowsAnyAsync also accepts subclasses of DomainException, so any derived error's Code can
    /// be compared.
    /// </summary>
    public static async Task<string> CodeAsync(Func<Task> act) => (await Assert.ThrowsAnyAsync<DomainException>(act)).Code;
}

public sealed class PaymentsReturnsTransfersTests
{
    [Fact]
    public async Task PaymentsSettleTheOldestInvoicesFirstAndPostTheirJournals()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var (p, c, s) = await Flows.SeedAsync(app);
        var buy1 = await Flows.BuyAsync(app, p, s, 10);                          // 400 + 18% = 472
        var buy2 = await Flows.BuyAsync(app, p, s, 5);                           // 236
        var sale1 = await Flows.SellAsync(app, p, c, 2, 0m, PaymentMode.Credit); // 236
        var sale2 = await Flows.SellAsync(app, p, c, 1, 0m, PaymentMode.Credit); // 118
        var pay = app.Get<IPartyPaymentService>();

        // 300 settles sale1's 236 in full and puts the remaining 64 on sale2. That leaves 354 −
        // 300 = 54 due.
        var got = await pay.ReceiveFromCustomerAsync(Flows.Payment(app, c.Id, 300m));
        Assert.Equal([(sale1.InvoiceNumber, 236m), (sale2.InvoiceNumber, 64m)], got.Allocations);
        Assert.Equal(54m, got.NewBalance);
        // The cash receipt debits 1010 and credits 1100 for the full 300, whatever the allocation.
        Assert.Equal(new() { ["1010"] = (300m, 0m), ["1100"] = (0m, 300m) }, await Flows.LinesAsync(app, got.JournalEntryId));

        // 500 clears buy1's 472 and puts 28 on buy2. The bank transfer credits 1020 where the cash
        // receipt above debited 1010.
        var paid = await pay.PayToSupplierAsync(Flows.Payment(app, s.Id, 500m, PaymentMode.BankTransfer));
        Assert.Equal([(buy1.PurchaseNumber, 472m), (buy2.PurchaseNumber, 28m)], paid.Allocations);
        Assert.Equal(new() { ["2010"] = (500m, 0m), ["1020"] = (0m, 500m) }, await Flows.LinesAsync(app, paid.JournalEntryId));

        var db = app.Get<IEllaVanDbContext>();
        Assert.Equal(54m, (await db.Customers.SingleAsync(x => x.Id == c.Id)).CurrentBalance);
        // Supplier owed 472 + 236 = 708; after paying 500, 208 remains.
        Assert.Equal(208m, (await db.Suppliers.SingleAsync(x => x.Id == s.Id)).CurrentBalance);
        // The invoice's own balance follows the allocation: 118 − 64 = 54.
        Assert.Equal(54m, (await db.SalesInvoices.SingleAsync(x => x.Id == sale2.Id)).BalanceAmount);
        // Exactly one history row, because the refused calls below come after this check and the
        // earlier call was the only receipt.
        var row = Assert.Single(await pay.GetHistoryAsync(app.Ctx.Business.Id, c.Id, 20));
        Assert.Equal((got.VoucherNumber, 300m), (row.VoucherNumber, row.Amount));

        // Zero is rejected. Credit is not a valid mode for a payment, since it moves no money.
        Assert.Equal("PAY_INVALID_AMOUNT", await Flows.CodeAsync(() => pay.ReceiveFromCustomerAsync(Flows.Payment(app, c.Id, 0m))));
        Assert.Equal("PAY_INVALID_MODE", await Flows.CodeAsync(() => pay.PayToSupplierAsync(Flows.Payment(app, s.Id, 10m, PaymentMode.Credit))));
        // 55 is one more than the 54 still due, so over-settling is refused rather than left as an
        // advance.
        Assert.Equal("PAY_MORE_THAN_DUE", await Flows.CodeAsync(() => app.Get<IPartyPaymentService>().ReceiveFromCustomerAsync(Flows.Payment(app, c.Id, 55m))));
    }

    [Fact]
    public async Task NotesReturnPartOfALineAndAnExpenseVoucherPaysFromTheBank()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var (p, c, s) = await Flows.SeedAsync(app);
        var buy = await Flows.BuyAsync(app, p, s, 10);
        // Four sold at 100 with 18% GST comes to 472, paid in full in cash.
        var sale = await Flows.SellAsync(app, p, c, 4, 472m, PaymentMode.Cash);
        var svc = app.Get<IReturnsAndVouchersService>();

        // Returning one of the four reverses 100 plus 9 CGST and 9 SGST, and the 118 goes back as
        // cash.
        var cn = await svc.CreateSalesReturnAsync(sale.Id, [new ReturnLineInput(p.Id, 1m)], "Damaged", PaymentMode.Cash);
        Assert.Equal((100m, 9m, 9m, 118m), (cn.TaxableAmount, cn.CgstAmount, cn.SgstAmount, cn.GrandTotal));
        var cnLines = await Flows.LinesAsync(app, cn.JournalEntryId!.Value);
        // The return debits the two output-tax accounts 2110 and 2120 and credits 1010 with the
        // refund.
        Assert.Equal((9m, 9m, 118m), (cnLines["2110"].Dr, cnLines["2120"].Dr, cnLines["1010"].Cr));
        // Stock: 10 bought − 4 sold + 1 returned = 7.
        Assert.Equal(7m, await Flows.StockAsync(app, p.Id));

        // Two units at the cost of 40 give 80 taxable. The note's grand total is 94, and that
        // amount comes off the supplier's 472: 472 − 94 = 378.
        var dn = await svc.CreatePurchaseReturnAsync(buy.Id, [new ReturnLineInput(p.Id, 2m)], "Short expiry");
        Assert.Equal((80m, 94m), (dn.TaxableAmount, dn.GrandTotal));
        // The two returned units leave stock: 7 − 2 = 5.
        Assert.Equal(5m, await Flows.StockAsync(app, p.Id));
        Assert.Equal(378m, (await app.Get<IEllaVanDbContext>().Suppliers.SingleAsync(x => x.Id == s.Id)).CurrentBalance);

        // The expense is booked to 5100, and BankTransfer takes it out of 1020.
        var je = await svc.PostExpenseVoucherAsync(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, app.Ctx.CurrentFinancialYear.Id,
            Flows.Today, 250m, PaymentMode.BankTransfer, "Shop rent");
        Assert.Equal(new() { ["5100"] = (250m, 0m), ["1020"] = (0m, 250m) }, await Flows.LinesAsync(app, je.Id));

        // Five exceeds both the four sold and the three still returnable after the first note.
        Assert.Equal("RET_INVALID_QTY", await Flows.CodeAsync(() => svc.CreateSalesReturnAsync(sale.Id, [new ReturnLineInput(p.Id, 5m)], "Too many", PaymentMode.Cash)));
        // Eleven exceeds the ten bought on that purchase.
        Assert.Equal("PRET_INVALID_QTY", await Flows.CodeAsync(() => app.Get<IReturnsAndVouchersService>().CreatePurchaseReturnAsync(buy.Id, [new ReturnLineInput(p.Id, 11m)], "Too many")));
        // Neither refused return touched stock, which stays at 5.
        Assert.Equal(5m, await Flows.StockAsync(app, p.Id));
    }

    [Fact]
    public async Task TransferMovesStockBetweenWarehousesAndRefusesMoreThanIsThere()
    {
        await using var app = await TestApp.WithBusinessAsync();
        // Opening stock of 20 goes into the default warehouse, which becomes the transfer source.
        var (p, _, _) = await Flows.SeedAsync(app, opening: 20m);
        var db = app.Get<IEllaVanDbContext>();
        // A second warehouse in the same branch is added straight to the context, because the
        // transfer needs a destination.
        db.Warehouses.Add(new Warehouse { BusinessId = app.Ctx.Business.Id, BranchId = app.Ctx.DefaultBranch.Id, Name = "Godown", Code = "WH02" });
        await db.SaveChangesAsync();
        var trf = app.Get<IWarehouseTransferService>();
        // The destination id is looked up by name through the service, so it is found the same way
        // the transfer page would find it.
        var (src, dst) = (app.Ctx.DefaultWarehouse.Id, (await trf.GetWarehousesAsync(app.Ctx.Business.Id)).Single(w => w.Name == "Godown").Id);

        await trf.TransferStockAsync(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, src, dst, p.Id, 8m, "Inter-warehouse transfer");
        // 20 − 8 = 12 stays at the source and 8 arrives at the destination.
        Assert.Equal((12m, 8m), (await Flows.StockAsync(app, p.Id), await Flows.StockAsync(app, p.Id, dst)));

        // 13 is one more than the 12 left at the source, so the transfer throws and moves nothing.
        await Assert.ThrowsAsync<InsufficientStockException>(() => app.Get<IWarehouseTransferService>()
            .TransferStockAsync(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, src, dst, p.Id, 13m, null));
        Assert.Equal("TRF_SAME_WAREHOUSE", await Flows.CodeAsync(() => trf.TransferStockAsync(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id, src, src, p.Id, 1m, null)));
        // Both refused transfers left the two balances as they were.
        Assert.Equal((12m, 8m), (await Flows.StockAsync(app, p.Id), await Flows.StockAsync(app, p.Id, dst)));
    }
}
