/*
 * Shows a sales tax report for a chosen period and maintains the business's tax locations.
 * Changing SelectedPeriod triggers LoadAsync, which turns the period name into a date range,
 * fetches the report and the active locations in one DI scope, and refills the bound collections.
 * Plain Form properties hold the location being edited. Selecting a location copies it into them,
 * and ClearForm resets them for a new entry. Because the Form setters raise no notices, NotifyForm
 * announces them all at once. Saving sends the form to the jurisdiction service, then reloads and
 * clears it. Export writes the report rows to a CSV file under Documents.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;

namespace LannoLin.Desktop.ViewModels;

public sealed class SalesTaxCentreViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    /// <summary>
    /// Id of the location being edited; null means saving creates a new location.
    /// </summary>
    private Guid? _editId;

    public IReadOnlyList<string> Periods { get; } =
        ["This month", "Last month", "This quarter", "Last quarter", "This year", "Last year"];

    /// <summary>
    /// Must match an entry of Periods. Any other text falls through to the current-month case in
    /// PeriodRange.
    /// </summary>
    private string _selectedPeriod = "This month";

    public SalesTaxCentreViewModel(IServiceProvider services, ActiveBusinessContext ctx)
    {
        _services = services;
        _ctx = ctx;
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        ExportCsvCommand = new AsyncRelayCommand(_ => ExportCsvAsync());
        SaveLocationCommand = new AsyncRelayCommand(_ => SaveLocationAsync());
        NewLocationCommand = new RelayCommand(_ => ClearForm());
        // Entries read "CODE - Name", and other code splits on " - " to get the code back.
        States = Application.Common.UsStates.All
            .Select(s => $"{s.Code} - {s.Name}").ToList();
        ClearForm();
    }

    public string SelectedPeriod
    {
        get => _selectedPeriod;
        // The load task is discarded, so the setter returns at once and the refresh finishes
        // later.
        set { if (SetProperty(ref _selectedPeriod, value)) _ = LoadAsync(); }
    }

    public SalesTaxReport? Report
    {
        get => _report;
        set => SetProperty(ref _report, value);
    }
    private SalesTaxReport? _report;

    public ObservableCollection<SalesTaxReportRow> Rows { get; } = [];

    public ObservableCollection<SalesTaxJurisdiction> Locations { get; } = [];

    private string _status = string.Empty;
    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ExportCsvCommand { get; }
    public AsyncRelayCommand SaveLocationCommand { get; }
    public RelayCommand NewLocationCommand { get; }

    public IReadOnlyList<string> States { get; }
    public string FormName { get; set; } = string.Empty;
    public string FormState { get; set; } = string.Empty;
    public string FormCounty { get; set; } = string.Empty;
    public string FormCity { get; set; } = string.Empty;
    public string FormZip { get; set; } = string.Empty;
    public bool FormIsActive { get; set; } = true;

    private SalesTaxJurisdiction? _selectedLocation;
    public SalesTaxJurisdiction? SelectedLocation
    {
        get => _selectedLocation;
        set
        {
            // Returns when the value is unchanged or null, so clearing the selection leaves the
            // form as it is.
            if (!SetProperty(ref _selectedLocation, value) || value is null) return;
            _editId = value.Id;
            FormName = value.Name;
            // Matches the code followed by a space, so one code cannot match a longer code that
            // starts with it. An unknown code falls back to the first state.
            FormState = States.FirstOrDefault(s => s.StartsWith(value.StateCode + " ")) ?? States[0];
            FormCounty = value.County ?? string.Empty;
            FormCity = value.City ?? string.Empty;
            FormZip = value.ZipCode ?? string.Empty;
            FormStateRate = value.StateRatePercent;
            FormCountyRate = value.CountyRatePercent;
            FormCityRate = value.CityRatePercent;
            FormSpecialRate = value.SpecialRatePercent;
            FormIsDefault = value.IsDefault;
            FormIsActive = value.IsActive;
            NotifyForm();
        }
    }

    /// <summary>
    /// These rate properties raise no change notices; NotifyForm must be called after they are set.
    /// </summary>
    public decimal FormStateRate { get; set; }
    public decimal FormCountyRate { get; set; }
    public decimal FormCityRate { get; set; }
    public decimal FormSpecialRate { get; set; }
    public bool FormIsDefault { get; set; }

    public string FormTitle => _editId.HasValue ? "Edit tax location" : "Add tax location";

    private void ClearForm()
    {
        _editId = null;
        // Sets the field directly rather than through the setter, then raises the notice itself,
        // so the list selection clears without any copy into the form.
        _selectedLocation = null;
        OnPropertyChanged(nameof(SelectedLocation));
        FormName = string.Empty;
        FormState = States.FirstOrDefault(s => s.StartsWith(_ctx.Business.StateCode + " ")) ?? States[0];
        FormCounty = FormCity = FormZip = string.Empty;
        // Seeds the state rate from the chosen state's default. If the code is not found, the rate
        // is 0.
        FormStateRate = Application.Common.UsStates.Find(FormState.Split(" - ", 2)[0])?.DefaultRatePercent ?? 0;
        FormCountyRate = FormCityRate = FormSpecialRate = 0;
        FormIsDefault = false;
        FormIsActive = true;
        NotifyForm();
    }

    private void NotifyForm()
    {
        // FormTitle is included because it depends on _editId, which both ClearForm and the
        // selection setter change.
        foreach (var p in new[] { nameof(FormName), nameof(FormState), nameof(FormCounty), nameof(FormCity),
            nameof(FormZip), nameof(FormStateRate), nameof(FormCountyRate), nameof(FormCityRate),
            nameof(FormSpecialRate), nameof(FormIsDefault), nameof(FormIsActive), nameof(FormTitle) })
            OnPropertyChanged(p);
    }

    private (DateOnly From, DateOnly To) PeriodRange()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Zero-based quarter index. For example, month 8 gives (8 - 1) / 3 = 2, so the quarter
        // starts in month 7.
        var quarter = (today.Month - 1) / 3;
        return SelectedPeriod switch
        {
            "Last month" => (new DateOnly(today.Year, today.Month, 1).AddMonths(-1), new DateOnly(today.Year, today.Month, 1).AddDays(-1)),
            "This quarter" => (new DateOnly(today.Year, quarter * 3 + 1, 1), new DateOnly(today.Year, quarter * 3 + 1, 1).AddMonths(3).AddDays(-1)),
            "Last quarter" => (new DateOnly(today.Year, quarter * 3 + 1, 1).AddMonths(-3), new DateOnly(today.Year, quarter * 3 + 1, 1).AddDays(-1)),
            "This year" => (new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31)),
            "Last year" => (new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31)),
            _ => (new DateOnly(today.Year, today.Month, 1), new DateOnly(today.Year, today.Month, 1).AddMonths(1).AddDays(-1)),
        };
    }

    public async Task LoadAsync()
    {
        var (from, to) = PeriodRange();
        using var scope = _services.CreateScope();
        var report = scope.ServiceProvider.GetRequiredService<IReportingService>();
        // Report is assigned before its rows are copied, so the totals and the rows always come
        // from the same fetch.
        Report = await report.GetSalesTaxReportAsync(_ctx.Business.Id, from, to);
        Rows.Clear();
        foreach (var r in Report.Rows) Rows.Add(r);

        Locations.Clear();
        var jurisdictions = scope.ServiceProvider.GetRequiredService<ISalesTaxJurisdictionService>();
        // Only active locations are requested, so the list shows only those.
        foreach (var j in await jurisdictions.ListAsync(_ctx.Business.Id, activeOnly: true))
            Locations.Add(j);

        Status = $"{from:MM/dd/yyyy} – {to:MM/dd/yyyy}";
    }

    private async Task SaveLocationAsync()
    {
        // Any exception from saving or reloading is shown in Status instead of propagating to the
        // command.
        try
        {
            using var scope = _services.CreateScope();
            var jurisdictions = scope.ServiceProvider.GetRequiredService<ISalesTaxJurisdictionService>();
            // The split gives at most two parts; the first is the state code.
            var stateCode = FormState.Split(" - ", 2)[0];
            var saved = await jurisdictions.SaveAsync(new SaveJurisdictionRequest(
                _ctx.Business.Id,
                _editId,
                FormName,
                stateCode,
                FormCounty,
                FormCity,
                FormZip,
                FormStateRate,
                FormCountyRate,
                FormCityRate,
                FormSpecialRate,
                FormIsDefault,
                FormIsActive));
            // Reloads before clearing, so the list already contains the saved location when the
            // form resets to a new entry.
            await LoadAsync();
            ClearForm();
            Status = $"Saved {saved.Name} ({saved.CombinedRatePercent:0.###}%). " +
                "New rates apply to new invoices only.";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    /// <summary>
    /// Wraps a field in quotes and doubles any quotes inside it, so a"b becomes "a""b". Commas in
    /// location names then stay inside one column.
    /// </summary>
    internal static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    private async Task ExportCsvAsync()
    {
        // Loads first when nothing has been loaded yet, so Report is set before its rows are read.
        if (Report is null)
            await LoadAsync();
        var (from, to) = PeriodRange();
        // Invariant culture always writes a dot as the decimal mark. A comma decimal mark would
        // split the value across columns.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder("Location,Rate %,Invoices,Gross sales,Exempt sales,Taxable sales,State tax,County tax,City tax,Special tax,Total tax\r\n");
        foreach (var r in Report.Rows)
        {
            sb.Append(string.Join(",",
                Csv(r.Jurisdiction), r.RatePercent.ToString(inv), r.InvoiceCount.ToString(inv),
                r.GrossSales.ToString("0.00", inv), r.ExemptSales.ToString("0.00", inv),
                r.TaxableSales.ToString("0.00", inv), r.StateTax.ToString("0.00", inv),
                r.CountyTax.ToString("0.00", inv), r.CityTax.ToString("0.00", inv),
                r.SpecialTax.ToString("0.00", inv), r.TotalTax.ToString("0.00", inv)));
            sb.Append("\r\n");
        }
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LannoLin", "Exports");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        // The file name comes from the period's dates, so exporting the same period again
        // overwrites the earlier file.
        var path = Path.Combine(dir, $"SalesTax_{from:yyyyMMdd}_{to:yyyyMMdd}.csv");
        // Encoding.UTF8 writes a byte order mark at the start of the file.
        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8);
        Status = "Exported to: " + path;
    }
}
