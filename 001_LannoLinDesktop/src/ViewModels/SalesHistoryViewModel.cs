/*
 * Lists finished sales bills for the active business and acts on the selected one: it can save and
 * open a PDF, print a thermal receipt, or cancel the bill. Each action creates its own DI scope
 * and resolves services from it. Each action also checks a feature switch first and returns early
 * with a message if that switch is off. Results and exception messages go to Feedback. A
 * successful cancel also goes to the notify callback and triggers a reload.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using LannoLin.Application.Services;
using LannoLin.Desktop.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using LannoLin.Infrastructure.Printing;
using Microsoft.Extensions.DependencyInjection;

namespace LannoLin.Desktop.ViewModels;

public sealed class SalesHistoryViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    private readonly Action<string> _notify;
    private readonly Guid? _userId;
    private SalesInvoice? _selected;

    /// <summary>
    /// The PDF, print and cancel commands can run only while a bill is selected. Cancel also needs
    /// the canCancel flag passed in here.
    /// </summary>
    public SalesHistoryViewModel(IServiceProvider services, ActiveBusinessContext ctx, Action<string> notify, Guid? userId, bool canCancel)
    {
        _services = services;
        _ctx = ctx;
        _notify = notify;
        _userId = userId;
        CanCancel = canCancel;
        SearchCommand = new AsyncRelayCommand(_ => LoadAsync());
        OpenPdfCommand = new AsyncRelayCommand(_ => OpenPdfAsync(), _ => Selected is not null);
        PrintThermalCommand = new AsyncRelayCommand(_ => PrintThermalAsync(), _ => Selected is not null);
        CancelBillCommand = new AsyncRelayCommand(_ => CancelAsync(), _ => Selected is not null && CanCancel);
    }

    public ObservableCollection<SalesInvoice> Bills { get; } = new();

    public bool CanCancel { get; }

    private string _query = string.Empty;
    public string Query { get => _query; set => SetProperty(ref _query, value); }

    /// <summary>
    /// A plain property with no change notification, so CancelAsync raises PropertyChanged itself
    /// after clearing it.
    /// </summary>
    public string CancelReason { get; set; } = string.Empty;

    public SalesInvoice? Selected
    {
        get => _selected;
        // Forces WPF to re-query CanExecute, so the three selection-based commands enable or
        // disable as soon as the selection changes.
        set { if (SetProperty(ref _selected, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string _feedback = string.Empty;
    public string Feedback { get => _feedback; set => SetProperty(ref _feedback, value); }

    public AsyncRelayCommand SearchCommand { get; }
    public AsyncRelayCommand OpenPdfCommand { get; }
    public AsyncRelayCommand PrintThermalCommand { get; }
    public AsyncRelayCommand CancelBillCommand { get; }

    /// <summary>
    /// Fetches up to 500 recent sales and drops Held and Draft bills. It then matches the query
    /// against the invoice number, customer name or customer mobile, ignoring case. At most 200
    /// matches are shown.
    /// </summary>
    public async Task LoadAsync()
    {
        using var scope = _services.CreateScope();
        var sales = scope.ServiceProvider.GetRequiredService<ISalesService>();
        // An empty or whitespace-only query becomes length 0, which matches every bill.
        var q = Query.Trim();
        var recent = await sales.GetRecentSalesAsync(_ctx.Business.Id, 500);
        Bills.Clear();
        foreach (var s in recent
                     .Where(s => s.Status != DocumentStatus.Held && s.Status != DocumentStatus.Draft)
                     .Where(s => q.Length == 0
                                 || s.InvoiceNumber.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || (s.Customer?.Name ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || (s.Customer?.Mobile ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase))
                     .Take(200))
            Bills.Add(s);
        Feedback = Bills.Count == 0 ? "No bills found." : $"{Bills.Count} bill(s).";
    }

    /// <summary>
    /// Uses the caller's scoped provider so the sales service shares that action's scope. Returns
    /// null when nothing is selected, and callers then stop silently.
    /// </summary>
    private async Task<SalesInvoice?> LoadDetailsAsync(IServiceProvider sp)
    {
        if (Selected is null) return null;
        return await sp.GetRequiredService<ISalesService>().GetSaleWithDetailsAsync(Selected.Id);
    }

    private async Task OpenPdfAsync()
    {
        if (UpdateManager.IsOff("pdf_export"))
        { Feedback = "This feature is temporarily switched off by Fabrikam Software while a fix is prepared. It will come back automatically."; return; }
        try
        {
            using var scope = _services.CreateScope();
            var sp = scope.ServiceProvider;
            var inv = await LoadDetailsAsync(sp);
            if (inv is null) return;
            // The file goes to Documents\LannoLin\Invoices\<invoice number>.pdf.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LannoLin", "Invoices");
            var pdfPath = Path.Combine(folder, $"{inv.InvoiceNumber}.pdf");
            var printerSvc = sp.GetRequiredService<IPrinterSettingsService>();
            var settings = await printerSvc.GetSettingsAsync(_ctx.Business.Id);
            var tpl = await printerSvc.GetTemplateSettingsAsync(_ctx.Business.Id);
            await sp.GetRequiredService<IInvoicePdfService>().GenerateSalesInvoicePdfAsync(_ctx.Business, inv, pdfPath, settings.PaperSize, tpl);
            Feedback = "Saved PDF: " + pdfPath;
            // UseShellExecute opens the PDF in whatever program the system associates with PDF
            // files.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true });
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    private async Task PrintThermalAsync()
    {
        if (UpdateManager.IsOff("thermal_print")) { Feedback = "This feature is temporarily switched off by Fabrikam Software while a fix is prepared. It will come back automatically."; return; }
        try
        {
            using var scope = _services.CreateScope();
            var sp = scope.ServiceProvider;
            var inv = await LoadDetailsAsync(sp);
            if (inv is null) return;

            var printerSvc = sp.GetRequiredService<IPrinterSettingsService>();
            var settings = await printerSvc.GetSettingsAsync(_ctx.Business.Id);
            var receipt = sp.GetRequiredService<IThermalReceiptService>();
            // Every paper size other than Thermal58mm maps to the 80 mm width. That width is also
            // used for the preview when the paper is not thermal.
            var w = settings.PaperSize == InvoicePaperSize.Thermal58mm ? ThermalPaperWidth.Width58mm : ThermalPaperWidth.Width80mm;

            // Raw ESC/POS bytes are sent only when a thermal paper size is chosen and a printer
            // name is set. Otherwise the receipt text is shown in a message box.
            if ((settings.PaperSize == InvoicePaperSize.Thermal80mm || settings.PaperSize == InvoicePaperSize.Thermal58mm)
                && !string.IsNullOrWhiteSpace(settings.PrinterName))
            {
                var payload = receipt.BuildEscPosPayload(_ctx.Business, inv, w, false);
                var ok = sp.GetRequiredService<IRawPrinterService>().SendBytesToPrinter(settings.PrinterName, payload, "Invoice " + inv.InvoiceNumber);
                // A false result from the raw send is reported as a printer failure rather than
                // thrown.
                Feedback = ok ? $"Sent {inv.InvoiceNumber} to {settings.PrinterName}." : $"Printer '{settings.PrinterName}' failed.";
                return;
            }
            var text = receipt.BuildReceiptPreview(_ctx.Business, inv, w);
            System.Windows.MessageBox.Show(text, "Receipt — " + inv.InvoiceNumber + " (choose a thermal paper size and printer in Users & Settings to print directly)");
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    private async Task CancelAsync()
    {
        if (UpdateManager.IsOff("sales_cancel")) { Feedback = "This feature is temporarily switched off by Fabrikam Software while a fix is prepared. It will come back automatically."; return; }
        // Checks run in order: a selection, not already cancelled, a non-blank reason, then user
        // confirmation. Any failure stops the cancel before the service is called.
        if (Selected is null) return;
        if (Selected.Status == DocumentStatus.Cancelled) { Feedback = "This bill is already cancelled."; return; }
        if (string.IsNullOrWhiteSpace(CancelReason)) { Feedback = "Enter a reason for cancelling."; return; }
        if (System.Windows.MessageBox.Show($"Cancel bill {Selected.InvoiceNumber}? Stock and accounts will be reversed. This cannot be undone.",
                "Cancel bill", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            using var scope = _services.CreateScope();
            var sales = scope.ServiceProvider.GetRequiredService<ISalesService>();
            // Sends the trimmed reason and the optional user id. The confirmation text says stock
            // and accounts are reversed by this call.
            var r = await sales.CancelSaleAsync(Selected.Id, CancelReason.Trim(), _userId);
            Feedback = $"Bill {r.InvoiceNumber} cancelled.";
            _notify(Feedback);
            CancelReason = string.Empty;
            OnPropertyChanged(nameof(CancelReason));
            // The reload runs inside the try, so an error while refreshing also ends up in
            // Feedback.
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }
}
