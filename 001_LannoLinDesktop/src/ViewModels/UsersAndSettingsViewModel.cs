/*
 * Backs a settings screen covering users and roles, expense vouchers, billing printer and invoice
 * template preferences, GST registration, a ledger and stock integrity audit, licence activation
 * (online, offline and deactivation), and language and theme switching. Most actions open a fresh
 * DI scope, resolve one service, await it, then write the outcome into a bound property and pass a
 * message to the injected notify callback. LoadAsync fills the collections and copies stored
 * printer, template, GST and licence state into the properties, and CreateUserAsync calls it again
 * to refresh. The shared ActiveBusinessContext supplies the business, branch and financial-year
 * ids, and the GST save writes back into it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using LannoLin.Application.Engines;
using LannoLin.Application.Interfaces;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;
using LannoLin.Infrastructure.Licensing;
using LannoLin.Desktop.Services;
using LannoLin.Desktop.Helpers;

namespace LannoLin.Desktop.ViewModels;

public sealed class UsersAndSettingsViewModel : BaseViewModel
{
    /// <summary>
    /// Used only to create a new scope per action, so scoped services such as the database context
    /// live for a single operation and are disposed with it.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Source of the business id, default branch and current financial year passed to every service
    /// call; SaveGstSettingsAsync also updates its Business in place.
    /// </summary>
    private readonly ActiveBusinessContext _ctx;
    /// <summary>
    /// Receives each user-facing status message, including the same text written to Feedback,
    /// LicenseDetails or OfflineMessage.
    /// </summary>
    private readonly Action<string> _notify;

    public ObservableCollection<User> Users { get; } = new();
    public ObservableCollection<Role> Roles { get; } = new();
    public ObservableCollection<string> InstalledPrinters { get; } = new();
    public ObservableCollection<AuditLog> AuditLogs { get; } = new();

    /// <summary>
    /// These three inputs raise no change notification; CreateUserAsync passes them as typed and
    /// leaves them filled after success.
    /// </summary>
    public string NewUsername { get; set; } = string.Empty;
    public string NewFullName { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;

    /// <summary>
    /// Plain property with no notification, which is why PostExpenseAsync raises OnPropertyChanged
    /// by hand after resetting it.
    /// </summary>
    public string ExpenseNarration { get; set; } = string.Empty;
    public PaymentMode ExpensePaymentMode { get; set; } = PaymentMode.Cash;

    private InvoicePaperSize _selectedPaperSize = InvoicePaperSize.A4;
    private string _selectedPrinterName = string.Empty;
    private string _licenseDetails = string.Empty;
    private string _licenseKeyInput = string.Empty;
    private string _licenseDeviceId = string.Empty;
    private string _offlineRequestCode = string.Empty;
    private string _offlineActivationCode = string.Empty;
    private string _offlineMessage = string.Empty;
    /// <summary>
    /// Prompt shown until RunIntegrityCheckAsync replaces it with a pass or mismatch summary.
    /// </summary>
    private string _integrityStatus = "Click 'Verify Ledger & Stock Integrity' to audit books.";
    private string _feedback = string.Empty;
    private string _gstin = string.Empty;
    private bool _autoPrintOnFinalize;
    private bool _isGstRegistered;

    private InvoiceTemplateStyle _selectedTemplateStyle = InvoiceTemplateStyle.ClassicBlue;
    /// <summary>
    /// Default accent as a hex colour string; LoadAsync overwrites it with the stored template
    /// value.
    /// </summary>
    private string _templateAccentHex = "#1D4ED8";
    private string _templateHeaderTitle = string.Empty;
    private string _templateFooterTerms = "Thank you for your business!";
    private bool _templateShowHsn = true;
    private bool _templateShowAddress = true;
    private bool _templateShowSignature = true;

    public UsersAndSettingsViewModel(IServiceProvider services, ActiveBusinessContext ctx, Action<string> notify)
    {
        _services = services;
        _ctx = ctx;
        _notify = notify;
        CreateUserCommand = new AsyncRelayCommand(_ => CreateUserAsync());
        // A null command parameter falls back to "en-IN", and for the theme command below to
        // "Light".
        SwitchLanguageCommand = new RelayCommand(p => SwitchLanguage(p?.ToString() ?? "en-IN"));
        SwitchThemeCommand = new RelayCommand(p => SwitchTheme(p?.ToString() ?? "Light"));
        PostExpenseCommand = new AsyncRelayCommand(_ => PostExpenseAsync());
        SavePrinterSettingsCommand = new AsyncRelayCommand(_ => SavePrinterSettingsAsync());
        SaveGstSettingsCommand = new AsyncRelayCommand(_ => SaveGstSettingsAsync());
        SaveTemplateSettingsCommand = new AsyncRelayCommand(_ => SaveTemplateSettingsAsync());
        RunIntegrityCheckCommand = new AsyncRelayCommand(_ => RunIntegrityCheckAsync());
        ActivateLicenseCommand = new AsyncRelayCommand(_ => ActivateLicenseAsync());
        RefreshLicenseCommand = new AsyncRelayCommand(_ => RefreshLicenseAsync());
        // These four commands hand fixed web addresses to OpenUrl, which opens them in the default
        // browser.
        BuyLicenseCommand = new RelayCommand(_ => OpenUrl("https://www.contoso.example/products/ellavan#plans"));
        ManageLicensesCommand = new RelayCommand(_ => OpenUrl("https://www.contoso.example/account/licenses"));
        OpenEulaCommand = new RelayCommand(_ => OpenUrl("https://www.contoso.example/ellavan/eula"));
        OpenPrivacyCommand = new RelayCommand(_ => OpenUrl("https://www.contoso.example/ellavan/privacy-policy"));
        DeactivateThisPcCommand = new AsyncRelayCommand(_ => DeactivateThisPcAsync());
        CreateOfflineRequestCommand = new AsyncRelayCommand(_ => CreateOfflineRequestAsync());
        ImportOfflineActivationCommand = new AsyncRelayCommand(_ => ImportOfflineActivationAsync());
        CopySupportInfoCommand = new AsyncRelayCommand(_ => CopySupportInfoAsync());
        // Enum values in declaration order, used as the choices for the combo boxes.
        PaymentModes = Enum.GetValues<PaymentMode>().ToList();
        PaperSizes = Enum.GetValues<InvoicePaperSize>().ToList();
        TemplateStyles = Enum.GetValues<InvoiceTemplateStyle>().ToList();
    }

    public IReadOnlyList<PaymentMode> PaymentModes { get; }
    public IReadOnlyList<InvoicePaperSize> PaperSizes { get; }

    public InvoicePaperSize SelectedPaperSize
    {
        get => _selectedPaperSize;
        set => SetProperty(ref _selectedPaperSize, value);
    }

    public string SelectedPrinterName
    {
        get => _selectedPrinterName;
        set => SetProperty(ref _selectedPrinterName, value);
    }

    public bool AutoPrintOnFinalize
    {
        get => _autoPrintOnFinalize;
        set => SetProperty(ref _autoPrintOnFinalize, value);
    }

    public bool IsGstRegistered
    {
        get => _isGstRegistered;
        set => SetProperty(ref _isGstRegistered, value);
    }

    public string Gstin
    {
        get => _gstin;
        set => SetProperty(ref _gstin, value);
    }

    public IReadOnlyList<InvoiceTemplateStyle> TemplateStyles { get; }

    public InvoiceTemplateStyle SelectedTemplateStyle
    {
        get => _selectedTemplateStyle;
        set => SetProperty(ref _selectedTemplateStyle, value);
    }

    public string TemplateAccentHex
    {
        get => _templateAccentHex;
        set => SetProperty(ref _templateAccentHex, value);
    }

    public string TemplateHeaderTitle
    {
        get => _templateHeaderTitle;
        set => SetProperty(ref _templateHeaderTitle, value);
    }

    public string TemplateFooterTerms
    {
        get => _templateFooterTerms;
        set => SetProperty(ref _templateFooterTerms, value);
    }

    public bool TemplateShowHsn
    {
        get => _templateShowHsn;
        set => SetProperty(ref _templateShowHsn, value);
    }

    public bool TemplateShowAddress
    {
        get => _templateShowAddress;
        set => SetProperty(ref _templateShowAddress, value);
    }

    public bool TemplateShowSignature
    {
        get => _templateShowSignature;
        set => SetProperty(ref _templateShowSignature, value);
    }

    /// <summary>
    /// Set by LoadAsync to the first role, or null when no roles exist; CreateUserAsync does
    /// nothing while it is null.
    /// </summary>
    public Role? SelectedRole { get; set; }
    /// <summary>
    /// Reset to 0 after a voucher posts; no notification fires on set, so that reset raises it
    /// manually.
    /// </summary>
    public decimal ExpenseAmount { get; set; }

    // ===================== Paid licence =====================

    public string LicenseDetails
    {
        get => _licenseDetails;
        set => SetProperty(ref _licenseDetails, value);
    }

    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set => SetProperty(ref _licenseKeyInput, value);
    }

    /// <summary>
    /// Filled by LoadAsync with a label prefix followed by the device fingerprint.
    /// </summary>
    public string LicenseDeviceId
    {
        get => _licenseDeviceId;
        set => SetProperty(ref _licenseDeviceId, value);
    }

    /// <summary>
    /// Re-entry guard for ActivateLicenseAsync; a second activation started while one is awaiting
    /// returns immediately.
    /// </summary>
    private bool _isActivating;

    public bool IsActivating
    {
        get => _isActivating;
        set => SetProperty(ref _isActivating, value);
    }

    public AsyncRelayCommand ActivateLicenseCommand { get; }
    public AsyncRelayCommand RefreshLicenseCommand { get; }
    public RelayCommand BuyLicenseCommand { get; }
    public RelayCommand ManageLicensesCommand { get; }
    public RelayCommand OpenEulaCommand { get; }
    public RelayCommand OpenPrivacyCommand { get; }
    public AsyncRelayCommand DeactivateThisPcCommand { get; }
    public AsyncRelayCommand CreateOfflineRequestCommand { get; }
    public AsyncRelayCommand ImportOfflineActivationCommand { get; }
    public AsyncRelayCommand CopySupportInfoCommand { get; }

    public string OfflineRequestCode
    {
        get => _offlineRequestCode;
        set => SetProperty(ref _offlineRequestCode, value);
    }

    public string OfflineActivationCode
    {
        get => _offlineActivationCode;
        set => SetProperty(ref _offlineActivationCode, value);
    }

    /// <summary>Releases this PC's activation so the licence can be used on another device.</summary>
    private async Task DeactivateThisPcAsync()
    {
        // Closing the dialog or answering No returns without touching the licence.
        if (MessageBox.Show(
                "Deactivate the licence on this PC? You can then activate it on another PC. " +
                "Billing on this PC will stop until it is activated again.",
                "EllaVan", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Re-evaluating after deactivation makes LicenseDetails show the post-deactivation state
        // rather than the old activation.
        await RunLicenseActionAsync(async svc =>
        {
            var msg = await svc.DeactivateThisPcAsync();
            var eval = await svc.EvaluateLicenseAsync();
            ShowLicense(eval);
            _notify(msg);
        });
    }

    public string OfflineMessage
    {
        get => _offlineMessage;
        set => SetProperty(ref _offlineMessage, value);
    }

    public bool OfflineMessageIsError
    {
        get => _offlineMessageIsError;
        set => SetProperty(ref _offlineMessageIsError, value);
    }

    /// <summary>
    /// Backing field for OfflineMessageIsError, which the view reads to style OfflineMessage as an
    /// error.
    /// </summary>
    private bool _offlineMessageIsError;

    /// <summary>
    /// Sets the text and the error flag together so the styling never lags behind the message, then
    /// also forwards the text to the notify callback.
    /// </summary>
    private void SetOfflineMessage(string text, bool isError)
    {
        OfflineMessage = text;
        OfflineMessageIsError = isError;
        _notify(text);
    }

    /// <summary>
    /// Clipboard.SetText can throw, for example when another process holds the clipboard; returning
    /// false lets the caller show manual copy instructions instead.
    /// </summary>
    private static bool TryCopy(string text)
    {
        try { Clipboard.SetText(text); return true; } catch { return false; }
    }

    /// <summary>
    /// Does its work synchronously and returns a completed Task only to fit AsyncRelayCommand.
    /// </summary>
    private Task CreateOfflineRequestAsync()
    {
        // A remote feature switch named "offline_activation" can disable this action; the import
        // below checks the same switch.
        if (UpdateManager.IsOff("offline_activation"))
        {
            SetOfflineMessage("This feature is temporarily switched off by Contoso Studio while a fix is prepared. It will come back automatically.", true);
            return Task.CompletedTask;
        }

        try
        {
            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ILicenseService>();
            // The code is built from whatever is in LicenseKeyInput; a rejection arrives as
            // DomainException.
            OfflineRequestCode = svc.CreateOfflineRequestCode(LicenseKeyInput);
            SetOfflineMessage(TryCopy(OfflineRequestCode)
                ? "Request code created and copied. Paste it at contoso.example → My account → Software licences → Activate a PC without internet."
                : "Request code created. Select it in the box above, copy it (Ctrl+C) and paste it at contoso.example → My account → Software licences.",
                isError: false);
        }
        catch (DomainException ex)
        {
            // Clearing the code on failure keeps an earlier, now stale, request code from staying
            // on screen.
            OfflineRequestCode = string.Empty;
            SetOfflineMessage(ex.Message, isError: true);
        }

        return Task.CompletedTask;
    }

    private async Task ImportOfflineActivationAsync()
    {
        if (UpdateManager.IsOff("offline_activation"))
        {
            SetOfflineMessage("This feature is temporarily switched off by Contoso Studio while a fix is prepared. It will come back automatically.", true);
            return;
        }

        try
        {
            // Checked before any scope is created, so an empty or whitespace-only box costs no
            // service call.
            if (string.IsNullOrWhiteSpace(OfflineActivationCode))
            {
                SetOfflineMessage("Paste the activation code from contoso.example into the Activation code box first.", isError: true);
                return;
            }

            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ILicenseService>();
            var eval = await svc.ImportOfflineActivationAsync(OfflineActivationCode, LicenseKeyInput);
            ShowLicense(eval);
            // Both code boxes are cleared only on success; on a DomainException they keep their
            // contents so the user can correct and retry.
            OfflineActivationCode = string.Empty;
            OfflineRequestCode = string.Empty;
            SetOfflineMessage("Licence activated offline. Connect to the internet within 30 days to re-verify.", isError: false);
        }
        catch (DomainException ex)
        {
            SetOfflineMessage(ex.Message, isError: true);
        }
    }

    private async Task CopySupportInfoAsync()
    {
        await RunLicenseActionAsync(async svc =>
        {
            Clipboard.SetText(await svc.GetSupportInfoAsync());
            _notify("Support info copied. Paste it in your message to Contoso Studio support.");
        });
    }

    /// <summary>
    /// Shared wrapper for licence actions: one scope per call, and a DomainException message goes
    /// to both LicenseDetails and the notify callback. Other exception types are not caught here.
    /// </summary>
    private async Task RunLicenseActionAsync(Func<ILicenseService, Task> action)
    {
        try
        {
            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ILicenseService>();
            await action(svc);
        }
        catch (DomainException ex)
        {
            LicenseDetails = ex.Message;
            _notify(ex.Message);
        }
    }

    /// <summary>
    /// Builds "plan | status[ | edition] | message" with an optional mismatch line. For example,
    /// plan "Pro", status "Active", no country and message "OK" give "Pro | Active | OK"; with a
    /// country, its edition name is inserted before the message.
    /// </summary>
    private void ShowLicense(LicenseEvaluation eval)
    {
        var country = eval.Country is null ? string.Empty
            : " | " + LicenseCountry.EditionName(eval.Country);
        // The mismatch line is appended only when the licence has a country that does not match
        // the active business's tax regime.
        var mismatch = eval.Country is not null && !LicenseCountry.Matches(eval.Country, _ctx.Business.TaxRegime)
            ? Environment.NewLine + LicenseCountry.MismatchMessage(eval.Country, _ctx.Business.TaxRegime)
            : string.Empty;
        LicenseDetails = $"{eval.PlanName} | {eval.EffectiveStatus}{country} | {eval.Message}{mismatch}";
    }

    /// <summary>
    /// The guard plus the finally block keep IsActivating true for exactly one in-flight
    /// activation, and it is reset even when a non-DomainException escapes.
    /// </summary>
    private async Task ActivateLicenseAsync()
    {
        if (IsActivating) return;
        IsActivating = true;
        try
        {
            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ILicenseService>();
            var eval = await svc.ActivateOnlineAsync(string.Empty, LicenseKeyInput);
            ShowLicense(eval);
            // The key is cleared only after a successful activation; on failure it stays for
            // correction.
            LicenseKeyInput = string.Empty;
            // A country mismatch message takes the place of the thank-you message, so the user
            // sees the conflict first.
            _notify(eval.Country is not null && !LicenseCountry.Matches(eval.Country, _ctx.Business.TaxRegime)
                ? LicenseCountry.MismatchMessage(eval.Country, _ctx.Business.TaxRegime)
                : "Licence activated. Thank you for choosing EllaVan!");
        }
        catch (DomainException ex)
        {
            LicenseDetails = ex.Message;
            _notify(ex.Message);
        }
        finally
        {
            IsActivating = false;
        }
    }

    /// <summary>
    /// Passes force: true and shows the returned evaluation. Unlike the other licence actions, it
    /// has no DomainException handling.
    /// </summary>
    private async Task RefreshLicenseAsync()
    {
        using var scope = _services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<ILicenseService>();
        var eval = await svc.RefreshIfDueAsync(force: true);
        ShowLicense(eval);
        _notify(eval.Message);
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute must be true on .NET (Core) for a URL to be handed to the system's
            // default handler rather than treated as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No browser handler available - user can open the page manually.
        }
    }

    public string IntegrityStatus
    {
        get => _integrityStatus;
        set => SetProperty(ref _integrityStatus, value);
    }

    public string Feedback
    {
        get => _feedback;
        set => SetProperty(ref _feedback, value);
    }

    public AsyncRelayCommand CreateUserCommand { get; }
    public RelayCommand SwitchLanguageCommand { get; }
    public RelayCommand SwitchThemeCommand { get; }
    public AsyncRelayCommand PostExpenseCommand { get; }
    public AsyncRelayCommand SavePrinterSettingsCommand { get; }
    public AsyncRelayCommand SaveGstSettingsCommand { get; }
    public AsyncRelayCommand SaveTemplateSettingsCommand { get; }
    public AsyncRelayCommand RunIntegrityCheckCommand { get; }

    /// <summary>
    /// Seeding permissions comes first so the user and role queries see a populated permission set.
    /// Each collection is cleared before refilling, so repeated calls, such as the one after
    /// CreateUserAsync, do not duplicate entries.
    /// </summary>
    public async Task LoadAsync()
    {
        using var scope = _services.CreateScope();
        var authz = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();
        var lic = scope.ServiceProvider.GetRequiredService<ILicenseService>();
        var printerSvc = scope.ServiceProvider.GetRequiredService<IPrinterSettingsService>();
        await authz.SeedPermissionsAsync();
        Users.Clear();
        foreach (var u in await authz.GetUsersAsync(_ctx.Business.Id)) Users.Add(u);
        Roles.Clear();
        foreach (var r in await authz.GetRolesAsync()) Roles.Add(r);
        // Null when the role list is empty.
        SelectedRole = Roles.FirstOrDefault();

        InstalledPrinters.Clear();
        try
        {
            // Any failure while listing queues is swallowed, leaving InstalledPrinters with
            // whatever names were added before the failure, possibly none.
            using var server = new LocalPrintServer();
            foreach (var queue in server.GetPrintQueues())
            {
                InstalledPrinters.Add(queue.Name);
            }
        }
        catch
        {
        }

        var settings = await printerSvc.GetSettingsAsync(_ctx.Business.Id);
        SelectedPaperSize = settings.PaperSize;
        SelectedPrinterName = settings.PrinterName;
        AutoPrintOnFinalize = settings.AutoPrintOnFinalize;

        var templateSettings = await printerSvc.GetTemplateSettingsAsync(_ctx.Business.Id);
        SelectedTemplateStyle = templateSettings.Style;
        TemplateAccentHex = templateSettings.AccentHex;
        TemplateHeaderTitle = templateSettings.HeaderTitle;
        TemplateFooterTerms = templateSettings.FooterTerms;
        TemplateShowHsn = templateSettings.ShowHsnColumn;
        TemplateShowAddress = templateSettings.ShowCustomerAddress;
        TemplateShowSignature = templateSettings.ShowSignatureLine;
        // GST values come from the in-memory business context, not from a database read.
        IsGstRegistered = _ctx.Business.IsGstRegistered;
        Gstin = _ctx.Business.Gstin ?? string.Empty;

        var eval = await lic.EvaluateLicenseAsync();
        ShowLicense(eval);
        LicenseDeviceId = "This PC's licence id: " + lic.GetDeviceFingerprint();

        var integrity = scope.ServiceProvider.GetRequiredService<IAuditIntegrityService>();
        AuditLogs.Clear();
        // Asks the integrity service for 50 recent audit entries for this business.
        foreach (var al in await integrity.GetRecentAuditLogsAsync(_ctx.Business.Id, 50)) AuditLogs.Add(al);
    }

    private async Task RunIntegrityCheckAsync()
    {
        using var scope = _services.CreateScope();
        var integrity = scope.ServiceProvider.GetRequiredService<IAuditIntegrityService>();
        var report = await integrity.VerifyIntegrityAsync(_ctx.Business.Id);
        // A failing report joins its issues with " | ", so issues "A" and "B" yield "TAMPER /
        // MISMATCH DETECTED: A | B".
        IntegrityStatus = report.IsHealthy
            ? $"PASSED: {report.CheckedJournals} journals balanced, {report.CheckedStockBalances} stock balances match ledger."
            : "TAMPER / MISMATCH DETECTED: " + string.Join(" | ", report.Issues);
        _notify(IntegrityStatus);
    }

    private async Task SaveGstSettingsAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IEllaVanDbContext>();
            var gst = scope.ServiceProvider.GetRequiredService<IGstEngine>();

            // The GSTIN is validated only when registered; turning registration off saves
            // regardless of what the text box holds.
            if (IsGstRegistered && !gst.IsValidGstin(Gstin))
            {
                Feedback = "Please enter a valid 15-character GSTIN (e.g. 04AAPFU0939F1ZV).";
                return;
            }

            // FirstAsync throws if the business row is missing; the general catch below turns that
            // into Feedback.
            var biz = await db.Businesses.FirstAsync(b => b.Id == _ctx.Business.Id);
            biz.IsGstRegistered = IsGstRegistered;
            // A GSTIN that passes validation is stored trimmed and upper-cased; an unregistered
            // business stores null.
            biz.Gstin = IsGstRegistered ? Gstin.Trim().ToUpperInvariant() : null;
            biz.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();

            // The context is updated only after SaveChangesAsync succeeds, so other screens
            // reading it never see an unsaved GST mode.
            _ctx.Business.IsGstRegistered = biz.IsGstRegistered;
            _ctx.Business.Gstin = biz.Gstin;

            Feedback = IsGstRegistered
                ? "GST billing enabled (GSTIN: " + biz.Gstin + ")."
                : "Non-GST billing mode enabled.";
            _notify(Feedback);
        }
        catch (Exception ex)
        {
            Feedback = ex.Message;
        }
    }

    private async Task SavePrinterSettingsAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            var printerSvc = scope.ServiceProvider.GetRequiredService<IPrinterSettingsService>();
            // A null printer name is saved as an empty string.
            await printerSvc.SaveSettingsAsync(_ctx.Business.Id, new BillingPrinterSettings(SelectedPaperSize, SelectedPrinterName ?? string.Empty, AutoPrintOnFinalize));
            Feedback = $"Billing printer settings saved ({SelectedPaperSize}, Auto-Print: {AutoPrintOnFinalize}).";
            _notify(Feedback);
        }
        catch (Exception ex)
        {
            Feedback = ex.Message;
        }
    }

    private async Task SaveTemplateSettingsAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            var printerSvc = scope.ServiceProvider.GetRequiredService<IPrinterSettingsService>();
            // Starting from the stored record and applying `with` keeps any template fields not
            // edited on this screen at their saved values.
            var existing = await printerSvc.GetTemplateSettingsAsync(_ctx.Business.Id);
            var updated = existing with
            {
                Style = SelectedTemplateStyle,
                AccentHex = TemplateAccentHex ?? existing.AccentHex,
                HeaderTitle = TemplateHeaderTitle ?? string.Empty,
                FooterTerms = TemplateFooterTerms ?? string.Empty,
                ShowHsnColumn = TemplateShowHsn,
                ShowCustomerAddress = TemplateShowAddress,
                ShowSignatureLine = TemplateShowSignature
            };
            await printerSvc.SaveTemplateSettingsAsync(_ctx.Business.Id, updated);
            Feedback = $"Invoice design '{SelectedTemplateStyle}' saved.";
            _notify(Feedback);
        }
        catch (Exception ex)
        {
            Feedback = ex.Message;
        }
    }

    private async Task CreateUserAsync()
    {
        try
        {
            if (SelectedRole is null) return;
            using var scope = _services.CreateScope();
            var authz = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();
            var u = await authz.CreateUserAsync(_ctx.Business.Id, NewUsername, NewFullName, NewPassword, SelectedRole.Id);
            Feedback = $"User '{u.Username}' created.";
            _notify(Feedback);
            // A full reload puts the new user into Users, but it also resets SelectedRole to the
            // first role.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Feedback = ex.Message;
        }
    }

    private async Task PostExpenseAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IReturnsAndVouchersService>();
            // Posts with today's local date, the context's default branch and current financial
            // year, and the selected payment mode.
            var je = await svc.PostExpenseVoucherAsync(
                _ctx.Business.Id, _ctx.DefaultBranch.Id, _ctx.CurrentFinancialYear.Id,
                DateOnly.FromDateTime(DateTime.Today), ExpenseAmount, ExpensePaymentMode, ExpenseNarration);
            Feedback = $"Expense Voucher {je.EntryNumber} posted ({Money.Format(ExpenseAmount)}).";
            _notify(Feedback);
            // The inputs are cleared only after a successful post, so a failed voucher keeps its
            // amount and narration for retry.
            ExpenseAmount = 0;
            ExpenseNarration = string.Empty;
            OnPropertyChanged(nameof(ExpenseAmount));
            OnPropertyChanged(nameof(ExpenseNarration));
        }
        catch (Exception ex)
        {
            Feedback = ex.Message;
        }
    }

    private void SwitchLanguage(string culture)
    {
        var dicts = System.Windows.Application.Current.Resources.MergedDictionaries;
        // Only the first merged dictionary whose source path contains "Strings." is replaced; any
        // other string dictionaries stay in place.
        var existing = dicts.FirstOrDefault(d => d.Source?.OriginalString.Contains("Strings.") == true);
        if (existing is not null) dicts.Remove(existing);
        // Added last because in WPF later merged dictionaries take precedence, so the new strings
        // override earlier definitions.
        dicts.Add(new System.Windows.ResourceDictionary { Source = new Uri($"Themes/Strings.{culture}.xaml", UriKind.Relative) });
        Feedback = "Language switched to " + culture + ".";
        _notify(Feedback);
    }

    private void SwitchTheme(string theme)
    {
        var dicts = System.Windows.Application.Current.Resources.MergedDictionaries;
        var existing = dicts.FirstOrDefault(d => d.Source?.OriginalString.Contains("DesignSystem") == true);
        if (existing is not null) dicts.Remove(existing);
        // Any theme value other than exactly "Dark" selects the light design system.
        var source = theme == "Dark" ? "Themes/DesignSystem.Dark.xaml" : "Themes/DesignSystem.xaml";
        // Inserted at index 0, the lowest precedence among merged dictionaries, so resources in
        // later dictionaries still override theme entries.
        dicts.Insert(0, new System.Windows.ResourceDictionary { Source = new Uri(source, UriKind.Relative) });
        Feedback = "Theme switched to " + theme + ".";
        _notify(Feedback);
    }
}
