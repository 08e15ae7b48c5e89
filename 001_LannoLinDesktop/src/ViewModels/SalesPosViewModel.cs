/*
 * Drives a point-of-sale screen. A product search feeds a cart of line view models, and each line
 * calls back into RecalcTotals. The totals path branches on the business's tax regime: US sales
 * tax built from the selected jurisdiction's rates, or per-line GST with an intra- or inter-state
 * decision and a final round-off. Holding or finalizing turns the cart into a CreateSaleRequest
 * for the sales service; finalizing then reloads the invoice with details, clears the cart,
 * re-queries products and may auto-print. Each service call opens its own DI scope that is
 * disposed when the method ends, and LoadAsync must run first to fill the pickers and lists.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Engines;
using LannoLin.Application.Services;
using LannoLin.Desktop.Helpers;
using LannoLin.Desktop.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Desktop.ViewModels;

public sealed class SalesPosViewModel : BaseViewModel
{
    /// <summary>
    /// Root provider from which every operation creates a short-lived scope; no resolved service is
    /// kept in a field.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Source of the business, default branch, default warehouse and current financial year used in
    /// every query and sale request.
    /// </summary>
    private readonly ActiveBusinessContext _ctx;
    /// <summary>
    /// Receives the success messages of holding a bill, quick-adding a customer and finalizing a
    /// sale; errors go only to Feedback.
    /// </summary>
    private readonly Action<string> _notify;

    private SalesDocumentType _selectedDocumentType;
    private SalesInvoice? _selectedHeldBill;

    private string _searchQuery = string.Empty;
    private string _customerSearchQuery = string.Empty;
    private Customer? _selectedCustomer;
    private PaymentMode _selectedPaymentMode = PaymentMode.Cash;
    /// <summary>
    /// PaidAmount is overwritten with the grand total on every RecalcTotals run, so an amount typed
    /// by the user lasts only until the next cart, customer, jurisdiction or exemption change.
    /// </summary>
    private decimal _paidAmount;
    private decimal _grandTotal;
    private decimal _totalTax;
    private SalesTaxJurisdiction? _selectedJurisdiction;
    private bool _isTaxExemptSale;
    private SalesInvoice? _lastInvoice;
    private string _feedback = string.Empty;

    public ObservableCollection<ProductListItem> SearchResults { get; } = [];
    public ObservableCollection<CartItemViewModel> Cart { get; } = [];
    public ObservableCollection<Customer> Customers { get; } = [];
    public ObservableCollection<SalesInvoice> HeldBills { get; } = [];
    /// <summary>
    /// Credit is filtered out, so the picker offers every payment mode except Credit.
    /// </summary>
    public IReadOnlyList<PaymentMode> PaymentModes { get; } = Enum.GetValues<PaymentMode>().Where(m => m != PaymentMode.Credit).ToList();
    public IReadOnlyList<SalesDocumentType> DocumentTypes { get; } = Enum.GetValues<SalesDocumentType>();

    public SalesDocumentType SelectedDocumentType
    {
        get => _selectedDocumentType;
        set => SetProperty(ref _selectedDocumentType, value);
    }

    public SalesInvoice? SelectedHeldBill
    {
        get => _selectedHeldBill;
        set => SetProperty(ref _selectedHeldBill, value);
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set => SetProperty(ref _searchQuery, value);
    }

    public string CustomerSearchQuery
    {
        get => _customerSearchQuery;
        set => SetProperty(ref _customerSearchQuery, value);
    }

    /// <summary>
    /// The quick-add fields raise no change notification on their own; QuickAddCustomerAsync raises
    /// OnPropertyChanged for each after clearing them.
    /// </summary>
    public string QuickCustomerName { get; set; } = string.Empty;
    public string QuickCustomerMobile { get; set; } = string.Empty;
    public string QuickCustomerAddress { get; set; } = string.Empty;
    public string QuickCustomerGstin { get; set; } = string.Empty;

    public Customer? SelectedCustomer
    {
        get => _selectedCustomer;
        set
        {
            // Totals depend on the customer: its state code decides GST intra- or inter-state, and
            // its exemption flag removes US sales tax, so a change recalculates.
            SetProperty(ref _selectedCustomer, value);
            RecalcTotals();
        }
    }

    public PaymentMode SelectedPaymentMode
    {
        get => _selectedPaymentMode;
        set => SetProperty(ref _selectedPaymentMode, value);
    }

    public decimal PaidAmount { get => _paidAmount; set => SetProperty(ref _paidAmount, value); }
    public decimal GrandTotal { get => _grandTotal; set => SetProperty(ref _grandTotal, value); }
    public decimal TotalTax { get => _totalTax; set => SetProperty(ref _totalTax, value); }

    /// <summary>
    /// Any regime other than UsSalesTax is treated as India, which is all IsIndia checks.
    /// </summary>
    public bool IsUs => _ctx.Business.TaxRegime == TaxRegime.UsSalesTax;
    public bool IsIndia => !IsUs;

    /// <summary>US sales-tax jurisdictions, loaded when the business is US.</summary>
    public ObservableCollection<SalesTaxJurisdiction> Jurisdictions { get; } = [];

    public SalesTaxJurisdiction? SelectedJurisdiction
    {
        get => _selectedJurisdiction;
        set
        {
            // A new jurisdiction supplies new state, county, city and special rates, so totals are
            // recalculated at once.
            SetProperty(ref _selectedJurisdiction, value);
            RecalcTotals();
        }
    }

    /// <summary>US tax-exempt sale (reseller/govt certificate). Tax = 0.0000.</summary>
    public bool IsTaxExemptSale
    {
        get => _isTaxExemptSale;
        set { SetProperty(ref _isTaxExemptSale, value); RecalcTotals(); }
    }

    /// <summary>
    /// Sent with the sale only when the business is US and IsTaxExemptSale is set at finalize time.
    /// </summary>
    public string ExemptionCertificate { get; set; } = string.Empty;

    public SalesInvoice? LastInvoice { get => _lastInvoice; set => SetProperty(ref _lastInvoice, value); }
    public string Feedback { get => _feedback; set => SetProperty(ref _feedback, value); }

    public AsyncRelayCommand SearchCommand { get; }
    public AsyncRelayCommand SearchCustomersCommand { get; }
    public AsyncRelayCommand QuickAddCustomerCommand { get; }
    public RelayCommand AddProductCommand { get; }
    public RelayCommand RemoveCartItemCommand { get; }
    public AsyncRelayCommand FinalizeSaleCommand { get; }
    public AsyncRelayCommand HoldBillCommand { get; }
    public AsyncRelayCommand ResumeHeldBillCommand { get; }
    public AsyncRelayCommand ExportLastPdfCommand { get; }
    public RelayCommand PreviewThermalCommand { get; }

    /// <summary>
    /// Add and remove commands cast their parameter with as, so a parameter of any other type
    /// becomes null and the handler returns without doing anything.
    /// </summary>
    public SalesPosViewModel(IServiceProvider services, ActiveBusinessContext ctx, Action<string> notify)
    {
        _services = services;
        _ctx = ctx;
        _notify = notify;
        SearchCommand = new AsyncRelayCommand(_ => SearchProductsAsync());
        SearchCustomersCommand = new AsyncRelayCommand(_ => SearchCustomersAsync());
        QuickAddCustomerCommand = new AsyncRelayCommand(_ => QuickAddCustomerAsync());
        AddProductCommand = new RelayCommand(p => AddToCart(p as ProductListItem));
        RemoveCartItemCommand = new RelayCommand(p => RemoveFromCart(p as CartItemViewModel));
        FinalizeSaleCommand = new AsyncRelayCommand(_ => FinalizeSaleAsync());
        HoldBillCommand = new AsyncRelayCommand(_ => HoldBillAsync());
        ResumeHeldBillCommand = new AsyncRelayCommand(_ => ResumeHeldBillAsync());
        ExportLastPdfCommand = new AsyncRelayCommand(_ => ExportLastPdfAsync());
        PreviewThermalCommand = new RelayCommand(_ => PreviewThermal());
    }

    public async Task LoadAsync()
    {
        // TaxInvoice for US businesses and GST-registered Indian ones, BillOfSupply for
        // unregistered ones.
        SelectedDocumentType = (IsUs || _ctx.Business.IsGstRegistered) ? SalesDocumentType.TaxInvoice : SalesDocumentType.BillOfSupply;

        if (IsUs)
        {
            using var scope = _services.CreateScope();
            var juris = scope.ServiceProvider.GetRequiredService<ISalesTaxJurisdictionService>();
            Jurisdictions.Clear();
            // Only active jurisdictions are listed; the default-flagged one is picked, else the
            // first, else null, in which case US tax is computed with SalesTaxRates.None.
            foreach (var j in await juris.ListAsync(_ctx.Business.Id, activeOnly: true))
                Jurisdictions.Add(j);
            SelectedJurisdiction = Jurisdictions.FirstOrDefault(j => j.IsDefault) ?? Jurisdictions.FirstOrDefault();
        }

        // Customers, products and held bills are loaded in turn; each loader clears and refills
        // its own collection.
        await SearchCustomersAsync();
        await SearchProductsAsync();
        await LoadHeldBillsAsync();
    }

    private async Task LoadHeldBillsAsync()
    {
        using var scope = _services.CreateScope();
        var sales = scope.ServiceProvider.GetRequiredService<ISalesService>();
        HeldBills.Clear();
        foreach (var b in await sales.GetHeldSalesAsync(_ctx.Business.Id))
            HeldBills.Add(b);
        // The first held bill is preselected, or null when there are none.
        SelectedHeldBill = HeldBills.FirstOrDefault();
    }

    private async Task HoldBillAsync()
    {
        try
        {
            // Returns silently, with no feedback, when no customer is selected or the cart is
            // empty.
            if (SelectedCustomer is null || Cart.Count == 0) return;
            using var scope = _services.CreateScope();
            var sales = scope.ServiceProvider.GetRequiredService<ISalesService>();

            // Only product, unit, quantity, unit price and discount go to the service; the tax
            // flags held on cart lines are not part of the request.
            var lines = Cart.Select(c => new SalesLineInput(c.ProductId, c.UnitId, c.Quantity, c.UnitPrice, c.DiscountPercent)).ToList();
            // Unlike finalize, this passes the screen's SelectedDocumentType, a zero where
            // finalize passes PaidAmount, and a fixed "Held bill" note.
            var request = new CreateSaleRequest(
                _ctx.Business.Id, _ctx.DefaultBranch.Id, _ctx.DefaultWarehouse.Id, _ctx.CurrentFinancialYear.Id,
                SelectedCustomer.Id, SelectedDocumentType, DateOnly.FromDateTime(DateTime.Today), null,
                0, 0, SelectedPaymentMode, "Held bill", lines);

            var held = await sales.HoldSaleAsync(request);
            Cart.Clear();
            RecalcTotals();
            // Reloading makes the new bill appear in HeldBills; the selection moves to the first
            // bill in the list, which need not be the new one.
            await LoadHeldBillsAsync();
            Feedback = $"Bill {held.InvoiceNumber} put on hold.";
            _notify(Feedback);
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    private async Task ResumeHeldBillAsync()
    {
        if (SelectedHeldBill is null) return;
        Cart.Clear();
        // The bill's customer is found only among the currently loaded customers, which depend on
        // the last customer search; otherwise the first listed customer is used. Setting it
        // recalculates totals.
        SelectedCustomer = Customers.FirstOrDefault(c => c.Id == SelectedHeldBill.CustomerId) ?? Customers.FirstOrDefault();

        foreach (var item in SelectedHeldBill.Items)
        {
            // Rate and tax-inclusive flag come from the stored line, but GST applicability follows
            // the business's current registration; a line whose product is not loaded is named
            // "Item" and treated as US-taxable.
            var cartItem = new CartItemViewModel
            {
                ProductId = item.ProductId,
                UnitId = item.UnitId,
                ProductName = item.Product?.Name ?? "Item",
                GstRatePercent = item.GstRatePercent,
                IsTaxInclusive = item.IsTaxInclusive,
                IsGstApplicable = _ctx.Business.IsGstRegistered,
                IsSalesTaxable = !(item.Product?.IsSalesTaxExempt ?? false),
                UnitPrice = item.UnitPrice,
                Quantity = item.Quantity,
                DiscountPercent = item.DiscountPercent,
                OnChanged = RecalcTotals
            };
            // Each line is recalculated before it joins the cart, and OnChanged wires its later
            // edits to RecalcTotals.
            cartItem.Recalc();
            Cart.Add(cartItem);
        }

        using var scope = _services.CreateScope();
        var sales = scope.ServiceProvider.GetRequiredService<ISalesService>();
        // The held record is deleted once copied into the cart, so resuming is one-way; to keep
        // the bill it must be held again.
        await sales.DeleteHeldSaleAsync(SelectedHeldBill.Id);
        await LoadHeldBillsAsync();
        RecalcTotals();
        Feedback = "Held bill resumed into cart.";
    }

    private async Task SearchCustomersAsync()
    {
        using var scope = _services.CreateScope();
        var party = scope.ServiceProvider.GetRequiredService<IPartyService>();

        var currentId = SelectedCustomer?.Id;

        Customers.Clear();
        foreach (var c in await party.GetCustomersAsync(_ctx.Business.Id, CustomerSearchQuery))
            Customers.Add(c);

        // Keeps the previous customer if its Id is still in the results, else takes the first
        // result, else null. For example, with customer 7 selected and results 3 and 9, customer 3
        // becomes selected.
        SelectedCustomer = (currentId.HasValue
                ? Customers.FirstOrDefault(c => c.Id == currentId.Value)
                : null)
            ?? Customers.FirstOrDefault();
    }

    private async Task QuickAddCustomerAsync()
    {
        try
        {
            Feedback = string.Empty;
            using var scope = _services.CreateScope();
            var party = scope.ServiceProvider.GetRequiredService<IPartyService>();
            var gst = scope.ServiceProvider.GetRequiredService<IGstEngine>();

            // The state code is taken from the GSTIN when the engine can extract one, otherwise
            // the business's own state is used; the state name passed is always the business's.
            var stateCode = gst.ExtractStateCodeFromGstin(QuickCustomerGstin) ?? _ctx.Business.StateCode;
            var created = await party.CreateCustomerAsync(_ctx.Business.Id, QuickCustomerName, QuickCustomerMobile,
                QuickCustomerGstin, QuickCustomerAddress, _ctx.Business.StateName, stateCode);

            // Clearing the search makes the reload list all customers, so the new one can be found
            // and selected below.
            CustomerSearchQuery = string.Empty;
            OnPropertyChanged(nameof(CustomerSearchQuery));
            await SearchCustomersAsync();

            // Make the newly added customer immediately selectable / default for billing.
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == created.Id) ?? created;

            // Clear the inline quick-add form.
            QuickCustomerName = string.Empty;
            QuickCustomerMobile = string.Empty;
            QuickCustomerAddress = string.Empty;
            QuickCustomerGstin = string.Empty;
            OnPropertyChanged(nameof(QuickCustomerName));
            OnPropertyChanged(nameof(QuickCustomerMobile));
            OnPropertyChanged(nameof(QuickCustomerAddress));
            OnPropertyChanged(nameof(QuickCustomerGstin));

            Feedback = $"Customer '{created.Name}' saved & selected for billing.";
            _notify(Feedback);
        }
        catch (Exception ex) { Feedback = $"Customer error: {ex.Message}"; }
    }

    private async Task SearchProductsAsync()
    {
        using var scope = _services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IProductService>();
        SearchResults.Clear();
        // Products are searched against the default warehouse, and the results replace the
        // previous list.
        foreach (var p in await svc.SearchProductsAsync(_ctx.Business.Id, _ctx.DefaultWarehouse.Id, SearchQuery))
            SearchResults.Add(p);
    }

    private void AddToCart(ProductListItem? item)
    {
        if (item is null) return;
        // Cart lines are matched by product alone, so adding a product already in the cart adds
        // one to that line's quantity instead of creating a second line.
        var existing = Cart.FirstOrDefault(c => c.ProductId == item.Id);
        if (existing is not null)
        {
            existing.Quantity += 1;
            return;
        }

        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<Application.Interfaces.IEllaVanDbContext>();
        // The product is read untracked to get its base unit, tax-inclusive flag and sales-tax
        // exemption, which the list item does not carry.
        var product = db.Products.AsNoTracking().First(p => p.Id == item.Id);

        // A new line starts at quantity 1, at the list's selling price, with no discount.
        var cartLine = new CartItemViewModel
        {
            ProductId = item.Id,
            UnitId = product.BaseUnitId,
            ProductName = item.Name,
            UnitCode = item.BaseUnitCode,
            GstRatePercent = item.GstRatePercent, // India
            IsTaxInclusive = product.IsTaxInclusive,
            IsGstApplicable = _ctx.Business.IsGstRegistered,
            IsSalesTaxable = !product.IsSalesTaxExempt, // US
            UnitPrice = item.SellingPrice,
            Quantity = 1,
            OnChanged = RecalcTotals
        };
        cartLine.Recalc();
        Cart.Add(cartLine);
        RecalcTotals();
    }

    private void RemoveFromCart(CartItemViewModel? item)
    {
        if (item is null) return;
        Cart.Remove(item);
        RecalcTotals();
    }

    private void RecalcTotals()
    {
        if (IsUs)
        {
            // Sales tax on taxable lines only; exempt lines, tax-exempt sales
            // and tax-exempt customers carry no tax.
            var usEngine = new UsSalesTaxEngine();
            // Without a jurisdiction the engine gets SalesTaxRates.None.
            var rates = SelectedJurisdiction is null
                ? SalesTaxRates.None
                : new SalesTaxRates(SelectedJurisdiction.StateRatePercent, SelectedJurisdiction.CountyRatePercent,
                    SelectedJurisdiction.CityRatePercent, SelectedJurisdiction.SpecialRatePercent);
            var taxLines = Cart.Select(c =>
            {
                // Each line's base is quantity times price less the discount percent, rounded away
                // from zero to currency precision: 3 × 9.99 = 29.97, a 10% discount of 2.997
                // leaves 26.973, which becomes 26.97 at precision 2.
                var raw = c.Quantity * c.UnitPrice;
                var discount = raw * c.DiscountPercent / 100m;
                return new SalesTaxLineInput(
                    Math.Round(raw - discount, _ctx.Business.CurrencyPrecision, MidpointRounding.AwayFromZero),
                    c.IsSalesTaxable);
            }).ToList();
            // The whole invoice is exempt when either the sale flag or the customer's own
            // exemption flag is set.
            var result = usEngine.CalculateInvoice(taxLines, rates,
                IsTaxExemptSale || (SelectedCustomer?.IsSalesTaxExempt ?? false), _ctx.Business.CurrencyPrecision);
            TotalTax = result.TotalTax;
            // The grand total adds taxable and exempt amounts to the tax; there is no round-off on
            // the US path.
            GrandTotal = result.TaxableAmount + result.ExemptAmount + result.TotalTax;
            PaidAmount = GrandTotal;
            return;
        }

        using var scope = _services.CreateScope();
        var engine = scope.ServiceProvider.GetRequiredService<IGstEngine>();

        // A blank customer state falls back to the business's state, which makes the sale
        // intra-state; the comparison ignores case.
        var customerState = string.IsNullOrWhiteSpace(SelectedCustomer?.StateCode) ? _ctx.Business.StateCode : SelectedCustomer!.StateCode!;
        var isInterState = !string.Equals(_ctx.Business.StateCode, customerState, StringComparison.OrdinalIgnoreCase);

        decimal subTotal = 0, tax = 0;
        foreach (var c in Cart)
        {
            // Each cart line goes through the GST engine separately with the business's
            // registration and precision, and the line totals and line taxes are summed.
            var result = engine.CalculateLine(new GstLineInput(
                c.Quantity, c.UnitPrice, c.DiscountPercent, c.GstRatePercent, 0,
                c.IsTaxInclusive, _ctx.Business.IsGstRegistered, isInterState,
                _ctx.Business.CurrencyPrecision));
            subTotal += result.LineTotal;
            tax += result.TotalTaxAmount;
        }

        // GrandTotal and PaidAmount take the rounded total from the out parameter, while TotalTax
        // stays the unrounded sum of line taxes.
        engine.CalculateRoundOff(subTotal, out var rounded);
        TotalTax = tax;
        GrandTotal = rounded;
        PaidAmount = rounded;
    }

    private async Task FinalizeSaleAsync()
    {
        try
        {
            Feedback = string.Empty;
            if (SelectedCustomer is null || Cart.Count == 0)
            {
                Feedback = "Select a customer and add at least one product.";
                return;
            }

            using var scope = _services.CreateScope();
            var salesService = scope.ServiceProvider.GetRequiredService<ISalesService>();

            var lines = Cart.Select(c => new SalesLineInput(c.ProductId, c.UnitId, c.Quantity, c.UnitPrice, c.DiscountPercent)).ToList();

            // The document type is derived again from the business rather than taken from
            // SelectedDocumentType; the jurisdiction, exemption flag and certificate are sent only
            // for US businesses.
            var request = new CreateSaleRequest(
                _ctx.Business.Id, _ctx.DefaultBranch.Id, _ctx.DefaultWarehouse.Id, _ctx.CurrentFinancialYear.Id,
                SelectedCustomer.Id, IsUs || _ctx.Business.IsGstRegistered ? SalesDocumentType.TaxInvoice : SalesDocumentType.BillOfSupply,
                DateOnly.FromDateTime(DateTime.Today), null, 0, PaidAmount, SelectedPaymentMode, null, lines,
                SalesTaxJurisdictionId: IsUs ? SelectedJurisdiction?.Id : null,
                IsTaxExemptSale: IsUs && IsTaxExemptSale,
                TaxExemptionCertificate: IsUs && IsTaxExemptSale ? ExemptionCertificate : null);

            var invoice = await salesService.FinalizeSaleAsync(request);
            // The invoice is reloaded with its details because printing and the feedback text
            // below use it.
            invoice = await salesService.GetSaleWithDetailsAsync(invoice.Id);
            LastInvoice = invoice;

            Cart.Clear();
            RecalcTotals();
            // The product list is queried again after the sale has been recorded.
            await SearchProductsAsync();

            // The print note is appended to the message; an exception raised while printing lands
            // in the catch below after the sale is already finalized.
            var printNote = await TryAutoPrintAsync(LastInvoice);
            Feedback = $"Invoice {invoice.InvoiceNumber} finalized ({Money.Format(invoice.GrandTotal)}).{printNote}";
            _notify(Feedback);
        }
        catch (Exception ex)
        {
            Feedback = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns an empty string when auto-print is off, otherwise a note starting with a space.
    /// Thermal paper sends ESC/POS bytes to the named printer; any other paper size produces a PDF
    /// and hands it to the shell.
    /// </summary>
    private async Task<string> TryAutoPrintAsync(SalesInvoice invoice)
    {
        using var scope = _services.CreateScope();
        var printerSvc = scope.ServiceProvider.GetRequiredService<IPrinterSettingsService>();
        var settings = await printerSvc.GetSettingsAsync(_ctx.Business.Id);
        if (!settings.AutoPrintOnFinalize)
            return string.Empty;

        // Thermal: send ESC/POS RAW bytes straight to the chosen printer (no Adobe/PDF).
        if (settings.PaperSize is InvoicePaperSize.Thermal80mm or InvoicePaperSize.Thermal58mm)
        {
            // Raw thermal printing needs a printer name, so a blank one skips printing with a
            // hint.
            if (string.IsNullOrWhiteSpace(settings.PrinterName))
                return " (Auto-print skipped: select a printer in Users & Settings.)";

            var thermal = scope.ServiceProvider.GetRequiredService<LannoLin.Infrastructure.Printing.IThermalReceiptService>();
            var raw = scope.ServiceProvider.GetRequiredService<LannoLin.Infrastructure.Printing.IRawPrinterService>();
            // Thermal58mm maps to the 58 mm width and Thermal80mm to 80 mm.
            var paper = settings.PaperSize == InvoicePaperSize.Thermal58mm
                ? LannoLin.Infrastructure.Printing.ThermalPaperWidth.Width58mm
                : LannoLin.Infrastructure.Printing.ThermalPaperWidth.Width80mm;
            var bytes = thermal.BuildEscPosPayload(_ctx.Business, invoice, paper);
            var ok = raw.SendBytesToPrinter(settings.PrinterName, bytes, $"Invoice {invoice.InvoiceNumber}");
            // The send result picks between the printed message and the failed message.
            return ok ? $" Printed to {settings.PrinterName}." : $" (Printer '{settings.PrinterName}' failed.)";
        }

        // PDFs go under the user's Documents folder, in an Invoices subfolder, named by invoice
        // number.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "LannoLin", "Invoices");
        var pdfPath = Path.Combine(folder, $"{invoice.InvoiceNumber}.pdf");

        var pdf = scope.ServiceProvider.GetRequiredService<Infrastructure.Printing.IInvoicePdfService>();
        var template = await printerSvc.GetTemplateSettingsAsync(_ctx.Business.Id);
        await pdf.GenerateSalesInvoicePdfAsync(_ctx.Business, invoice, pdfPath, settings.PaperSize, template);

        // Best-effort non-blocking attempt to hand off to Windows' print verb.
        try
        {
            // The shell "print" verb prints through the application associated with PDF files; if
            // Process.Start throws, the catch opens the file instead.
            var psi = new System.Diagnostics.ProcessStartInfo(pdfPath)
            {
                Verb = "print",
                UseShellExecute = true,
                CreateNoWindow = true
            };
            System.Diagnostics.Process.Start(psi);
            return $" Sent {settings.PaperSize} PDF to printer.";
        }
        catch
        {
            // Fall back to opening the file so user can print via dialog.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true });
            // The note reports only that the PDF was generated, since printing is left to the
            // user.
            return $" Generated {settings.PaperSize} PDF.";
        }
    }

    private async Task ExportLastPdfAsync()
    {
        // When the pdf_export switch reports off, a message is shown and nothing is generated.
        if (UpdateManager.IsOff("pdf_export"))
        {
            Feedback = "This feature is temporarily switched off by ValvaFen while a fix is prepared. It will come back automatically.";
            return;
        }

        // Works only after a sale has been finalized on this screen, because LastInvoice is set
        // only there.
        if (LastInvoice is null) return;

        using var scope = _services.CreateScope();
        var printerSvc = scope.ServiceProvider.GetRequiredService<IPrinterSettingsService>();
        var settings = await printerSvc.GetSettingsAsync(_ctx.Business.Id);

        // Uses the same path scheme as auto-print, so both write to the same file name for an
        // invoice.
        var pdfPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "LannoLin", "Invoices", $"{LastInvoice.InvoiceNumber}.pdf");

        var pdf = scope.ServiceProvider.GetRequiredService<Infrastructure.Printing.IInvoicePdfService>();
        var template = await printerSvc.GetTemplateSettingsAsync(_ctx.Business.Id);
        await pdf.GenerateSalesInvoicePdfAsync(_ctx.Business, LastInvoice, pdfPath, settings.PaperSize, template);
        Feedback = $"Saved {settings.PaperSize} PDF: {pdfPath}";
        // The saved PDF is opened with the default application for PDF files.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true });
    }

    private void PreviewThermal()
    {
        // When the thermal_print switch reports off, a message is shown and no preview is built.
        if (UpdateManager.IsOff("thermal_print"))
        {
            Feedback = "This feature is temporarily switched off by ValvaFen while a fix is prepared. It will come back automatically.";
            return;
        }

        // Shows the 80mm receipt text so the merchant can verify
        // text width / column fit before going live.
        if (LastInvoice is null) return;
        // The preview is always 80 mm text shown in a message box, whatever paper size or printer
        // is configured.
        using var scope = _services.CreateScope();
        var thermal = scope.ServiceProvider.GetRequiredService<LannoLin.Infrastructure.Printing.IThermalReceiptService>();
        var preview = thermal.BuildReceiptPreview(_ctx.Business, LastInvoice,
            LannoLin.Infrastructure.Printing.ThermalPaperWidth.Width80mm);
        System.Windows.MessageBox.Show(preview, $"Thermal Receipt Preview (80mm) — {LastInvoice.InvoiceNumber}");
    }
}
