using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Enums;
using Xunit;

namespace LannoLin.Tests;

public sealed class ReportsAndSettingsTests
{
    /// <summary>Buys 10 on credit (472), sells 2 for cash (236) and 1 on credit (118), receives 50 and pays 100 in cash.</summary>
    private static async Task<(Guid Product, string[] Invoices)> BooksAsync(TestApp app, decimal minLevel = 5m)
    {
        var (p, c, s) = await Flows.SeedAsync(app, minLevel: minLevel);
        await Flows.BuyAsync(app, p, s, 10);
        var cash = await Flows.SellAsync(app, p, c, 2, 236m, PaymentMode.Cash);
        var credit = await Flows.SellAsync(app, p, c, 1, 0m, PaymentMode.Credit);
        await app.Get<IPartyPaymentService>().ReceiveFromCustomerAsync(Flows.Payment(app, c.Id, 50m));
        await app.Get<IPartyPaymentService>().PayToSupplierAsync(Flows.Payment(app, s.Id, 100m));
        return (p.Id, [cash.InvoiceNumber, credit.InvoiceNumber]);
    }

    private static DateOnly MonthStart => new(Flows.Today.Year, Flows.Today.Month, 1);

    [Fact]
    public async Task DashboardShowsTodaysSalesBalancesStockAndAlerts()
    {
        await using var app = await TestApp.WithBusinessAsync();
        await BooksAsync(app, minLevel: 8m);
        var unit = await app.Get<IEllaVanDbContext>().UnitsOfMeasure.FirstAsync(u => u.BusinessId == app.Ctx.Business.Id && u.Code == "PCS");
        await app.Get<IProductService>().CreateProductAsync(new CreateProductRequest(app.Ctx.Business.Id, app.Ctx.DefaultBranch.Id,
            app.Ctx.DefaultWarehouse.Id, app.Ctx.CurrentFinancialYear.Id, "Syrup", "P2", "", ProductType.Goods, unit.Id, "3004", 12m, 0m,
            10m, 20m, 20m, 20m, false, 0m, true, true, true, 3m, "B1", Flows.Today.AddDays(10)));

        var m = await app.Get<IReportingService>().GetDashboardMetricsAsync(app.Ctx.Business.Id, app.Ctx.DefaultWarehouse.Id,
            Flows.Today, app.Ctx.Business.NearExpiryAlertDays);
        Assert.Equal((354m, 472m, 68m, 372m), (m.TodaySales, m.TodayPurchases, m.TotalReceivables, m.TotalPayables));
        Assert.Equal(7 * 40m + 3 * 10m, m.TotalInventoryValue);
        Assert.Equal((1, 1), (m.LowStockCount, m.NearExpiryCount));
    }

    [Fact]
    public async Task BooksBalanceAndReportsAgreeWithTheTrialBalance()
    {
        await using var app = await TestApp.WithBusinessAsync();
        await BooksAsync(app);
        var (acc, rep, biz, from) = (app.Get<IAccountingEngine>(), app.Get<IReportingService>(), app.Ctx.Business.Id, app.Ctx.CurrentFinancialYear.StartDate);

        var tb = await acc.GetTrialBalanceAsync(biz, Flows.Today);
        Assert.Equal(tb.Sum(r => r.DebitBalance), tb.Sum(r => r.CreditBalance));
        Assert.Equal(68m, tb.Single(r => r.AccountCode == "1100").DebitBalance);
        var pnl = await acc.GetProfitAndLossAsync(biz, from, Flows.Today);
        Assert.Equal((300m, 120m, 180m), (pnl.TotalRevenue, pnl.TotalCostOfGoodsSold, pnl.NetProfit));
        Assert.Equal(tb.Single(r => r.AccountCode == "4010").CreditBalance, pnl.TotalRevenue);
        var bs = await acc.GetBalanceSheetAsync(biz, Flows.Today);
        Assert.True(bs.IsBalanced);
        Assert.Equal(pnl.NetProfit, bs.CurrentPeriodNetProfit);

        var cf = await rep.GetCashFlowSummaryAsync(biz, from, Flows.Today);
        Assert.Equal((286m, 100m, 186m), (cf.CashInflows, cf.CashOutflows, cf.ClosingCashAndBank));
        var age = Assert.Single(await rep.GetReceivableAgeingAsync(biz, Flows.Today));
        Assert.Equal(("Ravi Stores", 68m), (age.PartyName, age.TotalOutstanding));
        var vel = Assert.Single(await rep.GetStockVelocityAsync(biz, app.Ctx.DefaultWarehouse.Id, Flows.Today.AddDays(-30), Flows.Today));
        Assert.Equal(("P1", 7m, 3m, "Slow Moving"), (vel.Sku, vel.StockOnHand, vel.UnitsSoldInPeriod, vel.VelocityCategory));
    }

    [Fact]
    public async Task GstCentreSummarisesTheMonthAndExportsGstr1Json()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var (_, invoices) = await BooksAsync(app);
        var (rep, biz) = (app.Get<IReportingService>(), app.Ctx.Business.Id);

        var g = await rep.GetGstr3BSummaryAsync(biz, MonthStart, Flows.Today);
        Assert.Equal((300m, 27m, 27m, 400m, 36m, 36m, 0m),
            (g.OutwardTaxableValue, g.OutputCgst, g.OutputSgst, g.InwardTaxableValue, g.InputCgst, g.InputSgst, g.NetTaxPayable));
        var hsn = Assert.Single(await rep.GetHsnSummaryAsync(biz, MonthStart, Flows.Today));
        Assert.Equal(("3401", 3m, 300m, 27m), (hsn.HsnCode, hsn.TotalQuantity, hsn.TaxableValue, hsn.CgstAmount));
        Assert.Contains(await app.Get<IHsnReferenceService>().SearchAsync("soap"), h => h.Code == "3401");

        var path = await app.Get<IExportService>().ExportGstr1JsonAsync(biz, MonthStart, Flows.Today, Path.Combine(app.Root, "Exports", "GSTR1.json"));
        using var json = JsonDocument.Parse(await File.ReadAllTextAsync(path));
        var numbers = json.RootElement.GetProperty("b2b").EnumerateArray().Select(e => e.GetProperty("inv")[0].GetProperty("inum").GetString());
        Assert.Equal(invoices, numbers.Order());
    }

    [Fact]
    public async Task SalesTaxCentreKeepsOneDefaultLocationAndReportsTheTax()
    {
        await using var app = await TestApp.WithBusinessAsync(us: true);
        var (stx, biz) = (app.Get<ISalesTaxJurisdictionService>(), app.Ctx.Business.Id);
        var dallas = await stx.SaveAsync(new SaveJurisdictionRequest(biz, null, "Dallas", "tx", "Dallas", "Dallas", "75201", 6.25m, 0m, 1m, 1m, true));
        var list = await stx.ListAsync(biz, activeOnly: true);
        Assert.Equal(["Dallas", "Austin"], list.Select(j => j.Name));
        Assert.Single(list, j => j.IsDefault);
        Assert.Equal("TX", dallas.StateCode);
        Assert.Equal("STX_INVALID_ZIP", await Flows.CodeAsync(() => stx.SaveAsync(new SaveJurisdictionRequest(biz, null, "X", "TX", null, null, "7520", 6m, 0m, 0m, 0m, false))));
        Assert.Equal("STX_INVALID_STATE", await Flows.CodeAsync(() => stx.SaveAsync(new SaveJurisdictionRequest(biz, null, "X", "ZZ", null, null, null, 6m, 0m, 0m, 0m, false))));

        var (p, c, _) = await Flows.SeedAsync(app, opening: 10m);
        await Flows.SellAsync(app, p, c, 2, 216.5m, PaymentMode.Cash, dallas.Id);
        var report = await app.Get<IReportingService>().GetSalesTaxReportAsync(biz, MonthStart, Flows.Today);
        var row = Assert.Single(report.Rows);
        Assert.Equal(("Dallas", 8.25m, 1, 200m, 16.5m), (row.Jurisdiction, row.RatePercent, row.InvoiceCount, row.TaxableSales, row.TotalTax));
    }

    [Fact]
    public async Task UsersSettingsAndIntegrityChecks()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var (authz, biz) = (app.Get<IAuthorizationService>(), app.Ctx.Business.Id);
        var cashier = (await authz.GetRolesAsync()).Single(r => r.Name == "Cashier");
        var user = await authz.CreateUserAsync(biz, "  Priya ", "Priya K", "Passw0rd!", cashier.Id);
        Assert.Equal("priya", user.Username);
        Assert.Contains(await authz.GetUsersAsync(biz), u => u.Username == "priya");
        Assert.True(await authz.HasPermissionAsync(user.Id, "Sales.Create"));
        Assert.False(await authz.HasPermissionAsync(user.Id, "Users.Manage"));
        Assert.Equal("USER_EXISTS", await Flows.CodeAsync(() => authz.CreateUserAsync(biz, "PRIYA", "", "Passw0rd!", cashier.Id)));

        var printer = app.Get<IPrinterSettingsService>();
        await printer.SaveSettingsAsync(biz, new BillingPrinterSettings(InvoicePaperSize.Thermal80mm, "POS-80", true));
        var tpl = await printer.GetTemplateSettingsAsync(biz) with { Style = InvoiceTemplateStyle.BoldStripe, AccentHex = "#112233", FooterTerms = "No returns" };
        await printer.SaveTemplateSettingsAsync(biz, tpl);
        printer = app.Get<IPrinterSettingsService>();
        Assert.Equal(new BillingPrinterSettings(InvoicePaperSize.Thermal80mm, "POS-80", true), await printer.GetSettingsAsync(biz));
        Assert.Equal(InvoicePaperSize.A4, (await printer.GetSettingsAsync(Guid.NewGuid())).PaperSize);
        var back = await printer.GetTemplateSettingsAsync(biz);
        Assert.Equal((InvoiceTemplateStyle.BoldStripe, "#112233", "No returns"), (back.Style, back.AccentHex, back.FooterTerms));

        var (product, _) = await BooksAsync(app);
        var audit = app.Get<IAuditIntegrityService>();
        var clean = await audit.VerifyIntegrityAsync(biz);
        Assert.True(clean.IsHealthy, string.Join("; ", clean.Issues));
        Assert.True(clean.CheckedJournals >= 5);
        var db = app.Get<IEllaVanDbContext>();
        (await db.StockMovements.FirstAsync(m => m.ProductId == product && m.MovementType == StockMovementType.Sale)).QuantityInBaseUnits -= 1m;
        await db.SaveChangesAsync();
        var tampered = await audit.VerifyIntegrityAsync(biz);
        Assert.Equal((false, 1), (tampered.IsHealthy, tampered.StockDiscrepancies));
    }

    [Fact]
    public async Task AnEndedTrialRefusesASaleAndWritesNothing()
    {
        await using var app = await TestApp.WithBusinessAsync();
        var (p, c, s) = await Flows.SeedAsync(app);
        await Flows.BuyAsync(app, p, s, 10);
        await Flows.SellAsync(app, p, c, 1, 118m, PaymentMode.Cash);

        var db = app.Get<IEllaVanDbContext>();
        var lic = await db.LicenseStates.SingleAsync();
        Assert.Equal(LicenseStatus.Trial, lic.Status);
        lic.IssuedAtUtc = DateTime.UtcNow.AddDays(-31);
        lic.ExpiresAtUtc = DateTime.UtcNow.AddDays(-1);
        await db.SaveChangesAsync();

        Assert.Equal("LIC_REQUIRED", await Flows.CodeAsync(() => Flows.SellAsync(app, p, c, 1, 118m, PaymentMode.Cash)));
        Assert.Equal(1, await app.Get<IEllaVanDbContext>().SalesInvoices.CountAsync());
        Assert.Equal(9m, await Flows.StockAsync(app, p.Id));
    }
}
