/*
 * Backs the GST screen for the active business. LoadAsync fetches the GSTR-3B summary and the HSN
 * summary rows for the range from the 1st of the current month to today, then runs the HSN
 * reference search with the current query. Each operation opens its own service scope, and the
 * GSTR-1 export writes JSON for the same month-to-date range under the user's Documents folder.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;

namespace LannoLin.Desktop.ViewModels;

public sealed class GstCentreViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    private Gstr3BSummary? _summary;
    private string _exportStatus = string.Empty;
    /// <summary>
    /// Plain property without change notification; SearchHsnAsync reads it when run and passes an
    /// empty query to the reference service unchanged.
    /// </summary>
    public string HsnSearchQuery { get; set; } = string.Empty;


    public ObservableCollection<HsnSummaryRow> HsnRows { get; } = new();
    public ObservableCollection<HsnMaster> HsnReferenceList { get; } = new();

    public GstCentreViewModel(IServiceProvider services, ActiveBusinessContext ctx)
    {
        _services = services;
        _ctx = ctx;
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        ExportGstr1JsonCommand = new AsyncRelayCommand(_ => ExportGstr1JsonAsync());
        SearchHsnCommand = new AsyncRelayCommand(_ => SearchHsnAsync());
    }
    public Gstr3BSummary? Summary
    {
        get => _summary;
        set => SetProperty(ref _summary, value);
    }
    public string ExportStatus
    {
        get => _exportStatus;
        set => SetProperty(ref _exportStatus, value);
    }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ExportGstr1JsonCommand { get; }
    public AsyncRelayCommand SearchHsnCommand { get; }

    public async Task LoadAsync()
    {
        using var scope = _services.CreateScope();
        var rep = scope.ServiceProvider.GetRequiredService<IReportingService>();
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The range is month-to-date: on the 15th of a month it covers the 1st through the 15th,
        // and on the 1st both ends are the same day.
        var from = new DateOnly(today.Year, today.Month, 1);
        Summary = await rep.GetGstr3BSummaryAsync(_ctx.Business.Id, from, today);
        HsnRows.Clear();
        foreach (var row in await rep.GetHsnSummaryAsync(_ctx.Business.Id, from, today))
        {
            HsnRows.Add(row);
        }
        await SearchHsnAsync();
    }

    /// <summary>
    /// Clears the list before awaiting the search, so it stays empty while the service runs and
    /// afterwards holds only the new results.
    /// </summary>
    private async Task SearchHsnAsync()

    {
        using var scope = _services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IHsnReferenceService>();
        HsnReferenceList.Clear();
        var results = await svc.SearchAsync(HsnSearchQuery);
        foreach (var item in results) HsnReferenceList.Add(item);
    }

    private async Task ExportGstr1JsonAsync()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var from = new DateOnly(today.Year, today.Month, 1);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LannoLin", "Exports");
        // The file name carries only year and month, so every export in the same month targets the
        // same path.
        var path = Path.Combine(folder, $"GSTR1_{today:yyyyMM}.json");
        using var scope = _services.CreateScope();
        var export = scope.ServiceProvider.GetRequiredService<IExportService>();
        await export.ExportGstr1JsonAsync(_ctx.Business.Id, from, today, path);
        // Set only after the export has completed; the method has no try/catch, so a failed export
        // leaves the previous status in place.
        ExportStatus = "Exported GSTR-1 JSON to: " + path;
    }
}
