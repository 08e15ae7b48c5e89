/*
 * Drives the backup and data-migration screen. Each command bound in the constructor opens its own
 * dependency-injection scope, resolves one service, and reports the outcome through Feedback. On
 * success it also reports through the notify callback supplied by the owner. LoadAsync fills
 * Backups from the backup history and reads the auto-backup-on-exit flag from the settings table,
 * and CreateBackupAsync calls it again so the list shows the new backup. RecoveryPassphrase is
 * state shared by backup, restore and the auto-backup save, while the imports are scoped to the
 * active business context's business, default branch, warehouse and current financial year.
 * DesignOption, declared alongside, wraps one invoice template style for a picker.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Application.Interfaces;
using LannoLin.Infrastructure.Backup;
using LannoLin.Infrastructure.Migration;

namespace LannoLin.Desktop.ViewModels;

public sealed class BackupAndMigrationViewModel : BaseViewModel
{
    /// <summary>
    /// Root provider; every operation creates a scope from it in a using declaration, so scoped
    /// services such as the database context are disposed when that operation ends.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    /// <summary>
    /// Called with the Feedback text only after an operation succeeds; the catch blocks and the
    /// early returns set Feedback without calling it.
    /// </summary>
    private readonly Action<string> _notify;
    private bool _autoBackupOnExit;
    public ObservableCollection<BackupHistory> Backups { get; } = new();
    /// <summary>
    /// Plain property without change notification; each command reads it at the moment it runs, so
    /// backup, restore and the auto-backup save all use whatever the user has typed by then.
    /// </summary>
    public string RecoveryPassphrase { get; set; } = string.Empty;
    private string _feedback = string.Empty;

    public BackupAndMigrationViewModel(IServiceProvider services, ActiveBusinessContext ctx, Action<string> notify)
    {
        _services = services;
        _ctx = ctx;
        _notify = notify;
        CreateBackupCommand = new AsyncRelayCommand(_ => CreateBackupAsync());
        RestoreBackupCommand = new AsyncRelayCommand(_ => RestoreBackupAsync());
        ImportCsvCommand = new AsyncRelayCommand(_ => ImportCsvAsync());
        ImportVendorMappedCommand = new AsyncRelayCommand(_ => ImportVendorMappedAsync());
        ImportTallyCommand = new AsyncRelayCommand(_ => ImportTallyAsync());
        SaveAutoBackupCommand = new AsyncRelayCommand(_ => SaveAutoBackupAsync());
        // MappingProfiles[0] requires the preset list to be non-empty; selecting the first preset
        // gives the vendor-mapped import a profile before the user picks one.
        MappingProfiles = PresetMappingProfiles.All;
        SelectedMappingProfile = MappingProfiles[0];
    }

    public IReadOnlyList<ColumnMappingProfile> MappingProfiles { get; }
    public ColumnMappingProfile SelectedMappingProfile { get; set; }
    public AsyncRelayCommand ImportVendorMappedCommand { get; }
    public AsyncRelayCommand ImportTallyCommand { get; }
    public bool AutoBackupOnExit
    {
        get => _autoBackupOnExit;
        set => SetProperty(ref _autoBackupOnExit, value);
    }
    public string Feedback
    {
        get => _feedback;
        set => SetProperty(ref _feedback, value);
    }
    public AsyncRelayCommand CreateBackupCommand { get; }
    public AsyncRelayCommand RestoreBackupCommand { get; }
    public AsyncRelayCommand ImportCsvCommand { get; }
    public AsyncRelayCommand SaveAutoBackupCommand { get; }

    /// <summary>
    /// Has no try/catch, so a failure propagates to the caller; when called from CreateBackupAsync
    /// it lands in that method's catch and shows as a backup error.
    /// </summary>
    public async Task LoadAsync()
    {
        using var scope = _services.CreateScope();
        var backupService = scope.ServiceProvider.GetRequiredService<IBackupService>();
        var db = scope.ServiceProvider.GetRequiredService<IEllaVanDbContext>();
        Backups.Clear();
        foreach (var b in await backupService.GetBackupHistoryAsync())
        {
            Backups.Add(b);
        }
        var autoSetting = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == "Backup.AutoOnExit");
        // A missing row and a value that bool.TryParse rejects both read as false, so a stored
        // "True" or "true" enables the flag but "yes" or "1" does not.
        AutoBackupOnExit = autoSetting is not null && bool.TryParse(autoSetting.Value, out var parsed) && parsed;
    }

    /// <summary>
    /// Enabling needs a passphrase of at least 8 characters that is not whitespace-only, and a
    /// failed check returns before anything is written. Disabling skips the check and writes only
    /// the flag, leaving any earlier protected passphrase row as it was.
    /// </summary>
    private async Task SaveAutoBackupAsync()
    {
        try
        {
            if (AutoBackupOnExit)
            {
                if (string.IsNullOrWhiteSpace(RecoveryPassphrase) || RecoveryPassphrase.Length < 8)
                {
                    Feedback = "Enter a Recovery Passphrase (min 8 chars) to enable Auto-Backup on exit.";
                    return;
                }
            }
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IEllaVanDbContext>();
            var retention = scope.ServiceProvider.GetRequiredService<IBackupRetentionService>();

            // Both upserts only change tracked entities; the single SaveChangesAsync below
            // persists the flag and the passphrase in one call.
            await UpsertSettingAsync(db, "Backup.AutoOnExit", AutoBackupOnExit.ToString());
            if (AutoBackupOnExit)
            {
                // The passphrase is stored protected on this PC, never as
                // readable text.
                var blob = Convert.ToBase64String(retention.ProtectOAuthToken(RecoveryPassphrase));
                // The protected bytes are Base64-encoded because setting values are stored as
                // strings.
                await UpsertSettingAsync(db, "Backup.ProtectedPassphrase", blob);
            }
            await db.SaveChangesAsync();
            Feedback = AutoBackupOnExit
                ? "Auto-backup on exit enabled (passphrase protected via Windows DPAPI)."
                : "Auto-backup on exit disabled.";
            _notify(Feedback);
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    /// <summary>
    /// An unknown key only adds a new row to the context, while an existing row has Value and
    /// UpdatedAtUtc changed in place. Nothing is saved here, so the caller must call
    /// SaveChangesAsync afterwards.
    /// </summary>
    private static async Task UpsertSettingAsync(IEllaVanDbContext db, string key, string value)
    {
        var setting = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == key);
        if (setting is null)
        {
            db.AppSettings.Add(new AppSetting { Key = key, Value = value });
            return;
        }
        setting.Value = value;
        setting.UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Encrypts the database file at App.DatabasePath into App.BackupDirectory with the current
    /// RecoveryPassphrase and the active business id. It then reloads the history so the new record
    /// appears in Backups.
    /// </summary>
    private async Task CreateBackupAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            var backupService = scope.ServiceProvider.GetRequiredService<IBackupService>();
            var record = await backupService.CreateLocalEncryptedBackupAsync(App.DatabasePath, App.BackupDirectory, RecoveryPassphrase, _ctx.Business.Id);
            Feedback = $"Encrypted backup created: {record.FileName} (SHA-256 verified).";
            _notify(Feedback);
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = "Backup error: " + ex.Message; }
    }

    /// <summary>
    /// A cancelled dialog, where ShowDialog returns false or null, returns with nothing changed.
    /// The chosen file is restored over App.DatabasePath with the current passphrase, and this view
    /// model reloads nothing itself, hence the restart request in the message.
    /// </summary>
    private async Task RestoreBackupAsync()
    {
        try
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "LannoLin Backup (*.rsbkp)|*.rsbkp" };
            if (dlg.ShowDialog() != true) return;
            using var scope = _services.CreateScope();
            var backupService = scope.ServiceProvider.GetRequiredService<IBackupService>();
            await backupService.RestoreLocalEncryptedBackupAsync(dlg.FileName, App.DatabasePath, RecoveryPassphrase);
            Feedback = "Backup restored atomically. Please restart LannoLin to reload all caches.";
            _notify(Feedback);
        }
        catch (Exception ex) { Feedback = "Restore error: " + ex.Message; }
    }

    private async Task ImportCsvAsync()
    {
        // The switch is checked before any dialog opens. The vendor-mapped import checks the same
        // "csv_import" key, so one switch turns off both CSV paths, while the XML import has its
        // own key.
        if (Services.UpdateManager.IsOff("csv_import"))
        {
            Feedback = "This feature is temporarily switched off by ValvaFen while a fix is prepared. It will come back automatically.";
            return;
        }
        try
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV Files (*.csv)|*.csv" };
            if (dlg.ShowDialog() != true) return;
            using var scope = _services.CreateScope();
            var importer = scope.ServiceProvider.GetRequiredService<ICsvProductImportService>();
            // Imports into the active business, using its default branch, default warehouse and
            // current financial year for the new products.
            var result = await importer.ImportProductsAsync(_ctx.Business.Id, _ctx.DefaultBranch.Id, _ctx.DefaultWarehouse.Id, _ctx.CurrentFinancialYear.Id, dlg.FileName);
            Feedback = $"CSV Import: {result.ImportedCount} imported, {result.SkippedDuplicates} duplicates skipped, {result.Errors.Count} errors.";
            _notify(Feedback);
        }
        catch (Exception ex) { Feedback = "Import error: " + ex.Message; }
    }

    /// <summary>
    /// Reads the chosen file twice: once to preview and once to import, and the import runs only
    /// after the user confirms the preview counts.
    /// </summary>
    private async Task ImportTallyAsync()
    {
        if (Services.UpdateManager.IsOff("tally_import"))
        {
            Feedback = "This feature is temporarily switched off by ValvaFen while a fix is prepared. It will come back automatically.";
            return;
        }
        try
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Tally XML export (*.xml)|*.xml",
                Title = "Choose the XML exported from TallyPrime / Tally ERP 9"
            };
            if (dlg.ShowDialog() != true) return;
            using var scope = _services.CreateScope();
            var tally = scope.ServiceProvider.GetRequiredService<ITallyXmlMigrationAdapter>();
            var preview = await tally.PreviewAsync(_ctx.Business.Id, dlg.FileName);
            // A preview with zero stock items stops here and shows the first warning if there is
            // one, so the confirmation box never appears for such a file.
            if (preview.StockItemsFound == 0)
            {
                Feedback = preview.Warnings.Count > 0 ? preview.Warnings[0] : "No stock items found in this file.";
                return;
            }
            var answer = System.Windows.MessageBox.Show(
                $"Found {preview.StockItemsFound} stock item(s) and {preview.LedgersFound} ledger(s).\n" +
                $"{preview.DuplicateSkus} item(s) already exist and will be skipped.\n\nImport the stock items now?",
                "Tally import", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            // Any answer other than Yes, including closing the box, ends the import and leaves
            // Feedback unchanged.
            if (answer != System.Windows.MessageBoxResult.Yes) return;

            var result = await tally.ImportMasterDataAsync(_ctx.Business.Id, _ctx.DefaultBranch.Id, _ctx.DefaultWarehouse.Id, _ctx.CurrentFinancialYear.Id, dlg.FileName);
            // Only the first error text is appended; for example, 3 errors give "..., 3 errors.
            // First error: " followed by that first message.
            Feedback = $"Tally import: {result.ImportedCount} imported, {result.SkippedDuplicates} duplicates skipped, {result.Errors.Count} errors."
                       + (result.Errors.Count > 0 ? " First error: " + result.Errors[0] : string.Empty);
            _notify(Feedback);
        }
        catch (System.Xml.XmlException)
        {
            // This handler gives export guidance instead of the raw parser message for an
            // unparsable file; it must stay above the general catch, which would otherwise receive
            // the exception.
            Feedback = "This file is not valid XML. In Tally choose Export → Masters → format XML (Data Interchange).";
        }
        catch (Exception ex) { Feedback = "Import error: " + ex.Message; }
    }

    /// <summary>
    /// Uses SelectedMappingProfile for both the preview and the commit. The commit runs whether or
    /// not the preview reported warnings, and Feedback ends with the commit's counts.
    /// </summary>
    private async Task ImportVendorMappedAsync()
    {
        if (Services.UpdateManager.IsOff("csv_import"))
        {
            Feedback = "This feature is temporarily switched off by ValvaFen while a fix is prepared. It will come back automatically.";
            return;
        }
        try
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV Export (*.csv)|*.csv" };
            if (dlg.ShowDialog() != true) return;

            using var scope = _services.CreateScope();
            var mapper = scope.ServiceProvider.GetRequiredService<IMappedMigrationService>();

            // 1. Preview with selected mapping template
            var preview = await mapper.PreviewCsvWithMappingAsync(_ctx.Business.Id, dlg.FileName, SelectedMappingProfile);
            // Shows at most the first three warnings, joined by "; " and prefixed with the profile
            // name.
            if (preview.ValidationWarnings.Count > 0)
            {
                Feedback = $"Preview Warnings ({SelectedMappingProfile.ProfileName}): " + string.Join("; ", preview.ValidationWarnings.Take(3));
            }

            // 2. Commit the import
            var result = await mapper.CommitCsvWithMappingAsync(
                _ctx.Business.Id, _ctx.DefaultBranch.Id, _ctx.DefaultWarehouse.Id, _ctx.CurrentFinancialYear.Id, dlg.FileName, SelectedMappingProfile);
            
            Feedback = $"{SelectedMappingProfile.ProfileName}: {result.ImportedCount} imported, {result.SkippedDuplicates} duplicates skipped, {result.Errors.Count} errors.";
            _notify(Feedback);
        }
        catch (Exception ex) { Feedback = "Mapped import error: " + ex.Message; }
    }
}

/// <summary>One selectable invoice design in the picker.</summary>
public sealed class DesignOption : BaseViewModel
{
    private bool _isSelected;
    /// <summary>
    /// Style is fixed at construction, and Name, Description and Swatch are computed from it by the
    /// catalog on every read, so they raise no change notifications of their own.
    /// </summary>
    public DesignOption(InvoiceTemplateStyle style) => Style = style;
    public InvoiceTemplateStyle Style { get; }
    public string Name => InvoiceTemplateCatalog.DisplayName(Style);
    public string Description => InvoiceTemplateCatalog.Description(Style);
    public string Swatch => InvoiceTemplateCatalog.DefaultAccent(Style);
    /// <summary>
    /// The only mutable state; it notifies on change so the picker can show which design is chosen.
    /// </summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
