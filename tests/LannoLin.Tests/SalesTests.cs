using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;
using Xunit;

namespace LannoLin.Tests;

public sealed class SalesTests
{
    [Fact]
    public async Task GstSalesSplitTaxByStateAndBookCashOrCredit()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var sales = app.Get<ISalesService>();
        var p = await Shop.AddProductAsync(app, "TEA-1", 20m);
        var walkIn = (await app.Get<IPartyService>().GetCustomersAsync(app.Ctx.Business.Id))[0];

        var cash = await sales.FinalizeSaleAsync(Shop.Sale(app, walkIn.Id, 236m, PaymentMode.Cash, Shop.Line(p, 2m)));
        Assert.Equal(("INV-00001", 18m, 18m, 0m, 236m, 0m), (cash.InvoiceNumber, cash.CgstAmount, cash.SgstAmount, cash.IgstAmount, cash.GrandTotal, cash.BalanceAmount));
        Assert.Equal([("1010", 236m, 0m), ("1200", 0m, 100m), ("2110", 0m, 18m), ("2120", 0m, 18m), ("4010", 0m, 200m), ("5010", 100m, 0m)],
            await Shop.JournalAsync(app, cash.Id));

        var buyer = await Shop.AddCustomerAsync(app, "Pune Mart", "27AAPCS1234K1Z5", "27");
        var credit = await sales.FinalizeSaleAsync(Shop.Sale(app, buyer.Id, 0m, PaymentMode.Credit, Shop.Line(p, 1m)));
        Assert.Equal(("INV-00002", true, true, 0m, 18m, 118m), (credit.InvoiceNumber, credit.IsInterState, credit.IsB2B, credit.CgstAmount, credit.IgstAmount, credit.BalanceAmount));
        Assert.Contains(("1100", 118m, 0m), await Shop.JournalAsync(app, credit.Id));
        Assert.Equal(118m, (await app.Get<IEllaVanDbContext>().Customers.SingleAsync(c => c.Id == buyer.Id)).CurrentBalance);
        Assert.Equal(17m, await Flows.StockAsync(app, p.Id));

        var ex = await Assert.ThrowsAsync<InsufficientStockException>(() => sales.FinalizeSaleAsync(Shop.Sale(app, walkIn.Id, 0m, PaymentMode.Cash, Shop.Line(p, 18m))));
        Assert.Equal(17m, ex.AvailableQuantity);
        Assert.Equal("SALE_NO_ITEMS", (await Assert.ThrowsAsync<DomainException>(() => sales.FinalizeSaleAsync(Shop.Sale(app, walkIn.Id, 0m, PaymentMode.Cash)))).Code);
        Assert.Equal(3, (await app.Get<IEllaVanDbContext>().Businesses.SingleAsync()).NextInvoiceNumber);
    }

    [Fact]
    public async Task UsSaleIsTaxedAtTheJurisdictionRateUnlessExempt()
    {
        await using var app = await TestApp.WithBusinessAsync(us: true);
        var sales = app.Get<ISalesService>();
        var p = await Shop.AddProductAsync(app, "PEN-1", 10m, gst: 0m);
        var walkIn = (await app.Get<IPartyService>().GetCustomersAsync(app.Ctx.Business.Id))[0];

        var taxed = await sales.FinalizeSaleAsync(Shop.Sale(app, walkIn.Id, 0m, PaymentMode.Credit, Shop.Line(p, 2m)));
        Assert.Equal((8.25m, 16.50m, 12.50m, 216.50m, 0m), (taxed.SalesTaxRatePercent, taxed.SalesTaxAmount, taxed.StateTaxAmount, taxed.GrandTotal, taxed.CgstAmount));
        Assert.Contains(("2150", 0m, 16.50m), await Shop.JournalAsync(app, taxed.Id));

        var exempt = await sales.FinalizeSaleAsync(Shop.Sale(app, walkIn.Id, 100m, PaymentMode.Cash, Shop.Line(p, 1m)) with
        {
            IsTaxExemptSale = true, TaxExemptionCertificate = " EX-9 "
        });
        Assert.Equal((0m, 100m, 100m, "EX-9"), (exempt.SalesTaxAmount, exempt.ExemptSalesAmount, exempt.GrandTotal, exempt.TaxExemptionCertificate));
    }

    [Fact]
    public async Task FefoSellsTheEarliestUnexpiredBatchAndNeverAnExpiredOne()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var sales = app.Get<ISalesService>();
        var p = await Shop.AddProductAsync(app, "SYR-1", 5m, batches: true, expiry: Flows.Today.AddDays(-1));
        var s = await Shop.AddSupplierAsync(app);
        await Shop.BuyAsync(app, s.Id, p, 4m, "LATE", Flows.Today.AddDays(90));
        await Shop.BuyAsync(app, s.Id, p, 3m, "SOON", Flows.Today.AddDays(30));
        var walkIn = (await app.Get<IPartyService>().GetCustomersAsync(app.Ctx.Business.Id))[0];

        var sale = await sales.FinalizeSaleAsync(Shop.Sale(app, walkIn.Id, 0m, PaymentMode.Credit, Shop.Line(p, 5m)));
        var item = Assert.Single((await sales.GetSaleWithDetailsAsync(sale.Id))!.Items);
        Assert.Equal("SOON, LATE", item.BatchNumber);
        var left = await app.Get<IEllaVanDbContext>().StockBatches.Where(b => b.ProductId == p.Id).OrderBy(b => b.BatchNumber)
            .Select(b => new { b.BatchNumber, b.AvailableQuantity, b.Status }).ToListAsync();
        Assert.Equal("LATE:2:Active OPN-SYR-1:5:Active SOON:0:Exhausted", string.Join(" ", left.Select(b => $"{b.BatchNumber}:{b.AvailableQuantity:0}:{b.Status}")));

        // 7 units remain on hand, but 5 of them sit in the expired batch.
        Assert.Equal(7m, await Flows.StockAsync(app, p.Id));
        var ex = await Assert.ThrowsAsync<InsufficientStockException>(() => sales.FinalizeSaleAsync(Shop.Sale(app, walkIn.Id, 0m, PaymentMode.Credit, Shop.Line(p, 3m))));
        Assert.Equal(2m, ex.AvailableQuantity);
        var expired = await app.Get<IEllaVanDbContext>().StockBatches.SingleAsync(b => b.BatchNumber == "OPN-SYR-1");
        await Assert.ThrowsAsync<ExpiredBatchException>(() => sales.FinalizeSaleAsync(Shop.Sale(app, walkIn.Id, 0m, PaymentMode.Credit,
            Shop.Line(p, 1m) with { OverrideBatchId = expired.Id, BatchOverrideReason = "Asked" })));
    }

    [Fact]
    public async Task HeldBillIsListedWithItsLinesAndRemovedOnResume()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var sales = app.Get<ISalesService>();
        var p = await Shop.AddProductAsync(app, "RICE-1", 5m);
        var walkIn = (await app.Get<IPartyService>().GetCustomersAsync(app.Ctx.Business.Id))[0];

        var held = await sales.HoldSaleAsync(Shop.Sale(app, walkIn.Id, 0m, PaymentMode.Cash, new SalesLineInput(p.Id, p.BaseUnitId, 2m, 50m, 10m)));
        var listed = Assert.Single(await app.Get<ISalesService>().GetHeldSalesAsync(app.Ctx.Business.Id));
        Assert.Equal((held.Id, 90m, "Item RICE-1"), (listed.Id, listed.GrandTotal, Assert.Single(listed.Items).Product!.Name));
        Assert.Equal(5m, await Flows.StockAsync(app, p.Id));

        await app.Get<ISalesService>().DeleteHeldSaleAsync(held.Id);
        Assert.Empty(await app.Get<ISalesService>().GetHeldSalesAsync(app.Ctx.Business.Id));
        Assert.Equal("INV-00001", (await app.Get<ISalesService>().FinalizeSaleAsync(Shop.Sale(app, walkIn.Id, 0m, PaymentMode.Cash, Shop.Line(p, 1m)))).InvoiceNumber);
        Assert.Equal("SALE_NO_ITEMS", (await Assert.ThrowsAsync<DomainException>(() => sales.HoldSaleAsync(Shop.Sale(app, walkIn.Id, 0m, PaymentMode.Cash)))).Code);
    }

    [Fact]
    public async Task CancellingASaleRestoresStockReversesTheJournalAndCannotRepeat()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var p = await Shop.AddProductAsync(app, "OIL-1", 6m, batches: true, expiry: Flows.Today.AddMonths(3));
        var buyer = await Shop.AddCustomerAsync(app, "Ravi", null, "29");
        var sale = await app.Get<ISalesService>().FinalizeSaleAsync(Shop.Sale(app, buyer.Id, 0m, PaymentMode.Credit, Shop.Line(p, 4m)));

        var recent = Assert.Single(await app.Get<ISalesService>().GetRecentSalesAsync(app.Ctx.Business.Id, 500));
        Assert.Equal(("Ravi", DocumentStatus.Finalized), (recent.Customer!.Name, recent.Status));
        Assert.Equal(4m, Assert.Single((await app.Get<ISalesService>().GetSaleWithDetailsAsync(sale.Id))!.Items).Quantity);

        var cancelled = await app.Get<ISalesService>().CancelSaleAsync(sale.Id, " Wrong item ", await Shop.AdminIdAsync(app));
        Assert.Equal((DocumentStatus.Cancelled, "Wrong item"), (cancelled.Status, cancelled.CancellationReason));
        var db = app.Get<IEllaVanDbContext>();
        Assert.Equal(6m, await Flows.StockAsync(app, p.Id));
        Assert.Equal(6m, (await db.StockBatches.SingleAsync(b => b.ProductId == p.Id)).AvailableQuantity);
        Assert.Equal(0m, (await db.Customers.SingleAsync(c => c.Id == buyer.Id)).CurrentBalance);
        var journal = await db.JournalEntries.SingleAsync(j => j.Id == sale.JournalEntryId);
        Assert.True(journal.IsReversed);
        var net = await db.JournalEntryLines.Where(l => l.JournalEntryId == journal.Id || l.JournalEntryId == journal.ReversedByEntryId)
            .GroupBy(l => l.Account.Code).Select(g => g.Sum(l => l.DebitAmount) - g.Sum(l => l.CreditAmount)).ToListAsync();
        Assert.All(net, n => Assert.Equal(0m, n));

        var again = await Assert.ThrowsAsync<DomainException>(() => app.Get<ISalesService>().CancelSaleAsync(sale.Id, "Again"));
        Assert.Equal("SALE_ALREADY_CANCELLED", again.Code);
        Assert.Equal("SALE_CANCEL_REASON_REQUIRED", (await Assert.ThrowsAsync<DomainException>(() => app.Get<ISalesService>().CancelSaleAsync(sale.Id, " "))).Code);
    }
}
