/*
 * Drives the desktop shell: it refreshes licence state, loads the active business, then shows
 * either the setup wizard or the sign-in page, and after sign-in swaps in page view models by
 * module name. Each page is built fresh on every navigation with the active business context, and
 * most pages also get a callback that writes to the status bar; the permission set handed over at
 * sign-in drives the menu flags and some page abilities. NotificationItem wraps a stored
 * notification for display. NotificationsViewModel lists those items and the release history,
 * drives update check, download and install through the shared UpdateManager, and reloads whenever
 * that manager raises NotificationsChanged. InitializeAsync must run first, because NavigateAsync
 * does nothing until setup and sign-in have both completed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Services;
using LannoLin.Desktop.Services;
using LannoLin.Desktop.Helpers;
using LannoLin.Domain.Enums;
using LannoLin.Domain.Entities;
using LannoLin.Infrastructure.Licensing;
using LannoLin.Infrastructure.Updates;

namespace LannoLin.Desktop.ViewModels;

public sealed class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Root provider: it is passed on to every page view model, and this class opens its own scope
    /// each time it needs scoped services.
    /// </summary>
    private readonly IServiceProvider _services;
    private BaseViewModel? _currentViewModel;
    private string _pageTitle = "LannoLin";
    private string _businessName = "Setup Required";
    private string _statusMessage = "Ready";
    private string _licenseBadge = "Trial";
    private bool _isSetupCompleted;
    private bool _isAuthenticated;
    /// <summary>
    /// Guards the background update check so it starts once, even if InitializeAsync runs again.
    /// </summary>
    private bool _updatesStarted;
    private bool _isSidebarVisible;
    private ActiveBusinessContext? _activeContext;
    /// <summary>
    /// Starts empty and case-insensitive. Sign-in replaces it with the set the login page supplies,
    /// and ShowLogin empties whatever set it holds at that moment.
    /// </summary>
    private HashSet<string> _permissions = new(StringComparer.OrdinalIgnoreCase);

    public MainViewModel(IServiceProvider services)
    {
        _services = services;

        // A null parameter falls back to the dashboard.
        NavigateCommand = new AsyncRelayCommand(p => NavigateAsync(p?.ToString() ?? "Dashboard"));
        SignOutCommand = new RelayCommand(_ => SignOut());

        // Sets the field directly, so no change notification fires before any view is bound.
        _isSidebarVisible = true;
        ToggleSidebarCommand = new RelayCommand(_ => IsSidebarVisible = !IsSidebarVisible);
        OpenNotificationsCommand = new AsyncRelayCommand(_ => OpenNotificationsAsync());
        ReportProblemCommand = new RelayCommand(_ => ShowBugReport());

        // Resolved once from the root provider and shared with every notifications page this shell
        // creates.
        Updates = services.GetRequiredService<UpdateManager>();
    }

    /// <summary>true = show the left sidebar; false = hide it for more workspace space.</summary>
    public bool IsSidebarVisible
    {
        get => _isSidebarVisible;
        set
        {
            // SetProperty returns false when the value is unchanged; the width, glyph and tooltip
            // are then not re-raised.
            if (!SetProperty(ref _isSidebarVisible, value)) return;
            OnPropertyChanged(nameof(SidebarWidth));
            OnPropertyChanged(nameof(SidebarToggleGlyph));
            OnPropertyChanged(nameof(SidebarToggleTip));
        }
    }

    /// <summary>Bound to the sidebar column width (collapses when hidden).</summary>
    public System.Windows.GridLength SidebarWidth =>
        IsSidebarVisible ? new System.Windows.GridLength(230) : new System.Windows.GridLength(0);

    public string SidebarToggleGlyph => IsSidebarVisible ? "«" : "»";
    public string SidebarToggleTip => IsSidebarVisible ? "Hide menu for more space (Ctrl+B)" : "Show menu (Ctrl+B)";
    public RelayCommand ToggleSidebarCommand { get; }

    // ---------- Notifications & updates ----------
    public UpdateManager Updates { get; }
    public AsyncRelayCommand OpenNotificationsCommand { get; }
    public RelayCommand ReportProblemCommand { get; }

    /// <summary>
    /// Bypasses NavigateAsync, so it skips the setup and sign-in checks and works even on the
    /// sign-in page. A new page is created on each open and shown before its data loads.
    /// </summary>
    private async Task OpenNotificationsAsync()
    {
        var vm = new NotificationsViewModel(_services, Updates, msg => StatusMessage = msg,
            () => ShowBugReport());
        CurrentViewModel = vm;
        PageTitle = "Notifications & updates";
        await vm.LoadAsync();
    }

    /// <summary>Opens the bug-report window. Optional error describes the failure.</summary>
    public void ShowBugReport(Exception? error = null)
    {
        // The main window becomes the owner only when it exists and is visible. ShowDialog blocks
        // until the report window closes. The current page title is passed so the report can say
        // where the failure happened.
        var main = System.Windows.Application.Current?.MainWindow;
        var window = new Views.BugReportWindow(_services, PageTitle, error);
        if (main is not null && main.IsVisible) window.Owner = main;
        window.ShowDialog();
    }

    public BaseViewModel? CurrentViewModel
    {
        get => _currentViewModel;
        set
        {
            SetProperty(ref _currentViewModel, value);
        }
    }

    public string PageTitle
    {
        get => _pageTitle;
        set => SetProperty(ref _pageTitle, value);
    }

    public string BusinessName
    {
        get => _businessName;
        set => SetProperty(ref _businessName, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string LicenseBadge
    {
        get => _licenseBadge;
        set => SetProperty(ref _licenseBadge, value);
    }

    public bool IsSetupCompleted
    {
        get => _isSetupCompleted;
        set => SetProperty(ref _isSetupCompleted, value);
    }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        set
        {
            // IsSetupCompleted does not raise ShowNavigation itself. Every path that sets it then
            // sets IsAuthenticated, which raises ShowNavigation whether or not the value changed.
            SetProperty(ref _isAuthenticated, value);
            OnPropertyChanged(nameof(ShowNavigation));
        }
    }

    public bool ShowNavigation => IsSetupCompleted && IsAuthenticated;

    // Permission-driven visibility for the menu.
    public bool CanSales => _permissions.Contains("Sales.View");
    public bool CanPurchases => _permissions.Contains("Purchases.View");
    public bool CanInventory => _permissions.Contains("Inventory.View");
    public bool CanAccounting => _permissions.Contains("Accounting.View");
    public bool CanReports => _permissions.Contains("Reports.Financial");
    public bool CanBackup => _permissions.Contains("Backup.Manage");
    public bool CanUsers => _permissions.Contains("Users.Manage");

    /// <summary>
    /// Cleared by ShowLogin and set only by OnAuthenticatedAsync.
    /// </summary>
    public User? CurrentUser { get; private set; }

    public ActiveBusinessContext? ActiveContext
    {
        get => _activeContext;
        private set
        {
            // Assigns without an equality check, so both dependent properties are always raised.
            // Money.Symbol is global, and a null context leaves the previous symbol in place.
            _activeContext = value;
            if (value != null)
            {
                Money.Symbol = value.Business.CurrencySymbol; // drives every money label
            }
            // The tax centre tile carries the edition's own tax name (GST in India, Sales
            // Tax in the US) so a US user never sees an "incorrect taxonomy".
            OnPropertyChanged(nameof(IsUsEdition));
            OnPropertyChanged(nameof(TaxCentreLabel));
        }
    }

    /// <summary>True when this company files US sales tax rather than GST.</summary>
    public bool IsUsEdition => ActiveContext?.Business.TaxRegime == TaxRegime.UsSalesTax;

    /// <summary>The sidebar tile / page title for the tax centre, spelled in the
    /// company's own tax regime.</summary>
    public string TaxCentreLabel =>
        IsUsEdition
            ? "Sales Tax Centre"
            : (System.Windows.Application.Current?.TryFindResource("Nav_GstCentre") as string ?? "GST Centre");

    public AsyncRelayCommand NavigateCommand { get; }
    public RelayCommand SignOutCommand { get; }

    /// <summary>
    /// Runs in this order: start the update check, refresh the licence, load the business context,
    /// then show either the wizard or the sign-in page.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Start checking for updates in the background (only once per session).
        if (!_updatesStarted)
        {
            _updatesStarted = true;
            // Not awaited, so the check runs in the background and startup continues at once.
            Updates.StartAsync();
        }

        // Disposed when the method returns; the services resolved from it are used only inside
        // this method.
        using var scope = _services.CreateScope();
        var setupService = scope.ServiceProvider.GetRequiredService<IBusinessSetupService>();

        // Refresh licence state for the badge and the sign-in notice.
        var licService = scope.ServiceProvider.GetRequiredService<LannoLin.Infrastructure.Licensing.ILicenseService>();
        var lic = await licService.RefreshIfDueAsync();
        // While transactions are allowed the badge reads "<plan> • 12d left" when 12 days remain;
        // otherwise it shows the plan and its effective status.
        LicenseBadge = lic.CanCreateTransactions
            ? $"{lic.PlanName} • {lic.DaysRemaining}d left"
            : $"{lic.PlanName} • {lic.EffectiveStatus}";
        // The notice stays empty only when transactions are allowed, offline grace is not active
        // and the status is not Trial. A trial with days left still carries the licence message
        // into the sign-in status.
        _licenseNotice = lic.CanCreateTransactions && !lic.IsOfflineGraceActive && lic.EffectiveStatus != LicenseStatus.Trial
            ? string.Empty
            : lic.Message;

        var ctx = await setupService.GetActiveBusinessContextAsync();
        // Assigned before the null check so the setter still raises the tax-edition properties,
        // and sets the currency symbol when a business exists.
        ActiveContext = ctx;

        if (ctx is null)
        {
            IsSetupCompleted = false;
            IsAuthenticated = false;
            PageTitle = "Initial Business Setup Wizard";
            // The wizard calls OnSetupCompletedAsync with the new context when it finishes.
            CurrentViewModel = new SetupWizardViewModel(_services, OnSetupCompletedAsync);
            return;
        }

        IsSetupCompleted = true;
        BusinessName = ctx.Business.Name;

        // Checked only when the licence names a country. A mismatch replaces any earlier notice.
        if (lic.Country is not null && !LicenseCountry.Matches(lic.Country, ctx.Business.TaxRegime))
        {
            _licenseNotice = LicenseCountry.MismatchMessage(lic.Country, ctx.Business.TaxRegime);
        }

        ShowLogin();
    }

    /// <summary>
    /// Does the same steps as the end of InitializeAsync for a freshly created business. It awaits
    /// nothing real; the completed task only satisfies the async signature.
    /// </summary>
    private async Task OnSetupCompletedAsync(ActiveBusinessContext ctx)
    {
        ActiveContext = ctx;
        IsSetupCompleted = true;
        BusinessName = ctx.Business.Name;
        StatusMessage = $"Business '{ctx.Business.Name}' initialized. Please sign in.";
        ShowLogin();
        await Task.CompletedTask;
    }

    private void ShowLogin()
    {
        // Without a business there is nothing to sign in to, so nothing changes.
        if (ActiveContext is null) return;
        CurrentUser = null;
        // The user and permissions are dropped before the login page appears, so the previous
        // user's menu rights cannot carry over.
        _permissions.Clear();
        IsAuthenticated = false;
        PageTitle = "Sign In";
        // The login page calls OnAuthenticatedAsync with the user and their permission set.
        CurrentViewModel = new LoginViewModel(_services, ActiveContext, OnAuthenticatedAsync);
    }

    private async Task OnAuthenticatedAsync(User user, HashSet<string> permissions)
    {
        CurrentUser = user;
        // Keeps the caller's set as it is. Later lookups use that set's comparer, not the
        // case-insensitive one from the field's initial value.
        _permissions = permissions;
        // Must come before navigation, because NavigateAsync returns early while ShowNavigation is
        // false.
        IsAuthenticated = true;

        NotifyPermissionProperties();
        // With no licence notice the role name is shown, falling back to "User". With a notice,
        // the notice replaces the role text.
        StatusMessage = string.IsNullOrEmpty(_licenseNotice)
            ? $"Signed in as {user.FullName} ({user.Role?.Name ?? "User"})."
            : $"Signed in as {user.FullName}. {_licenseNotice}";
        await NavigateAsync("Dashboard");
    }

    private void SignOut()
    {
        // ShowLogin empties the permissions; the notification then turns every menu flag off in
        // the view.
        ShowLogin();
        NotifyPermissionProperties();
        StatusMessage = "Signed out.";
    }

    private void NotifyPermissionProperties()
    {
        OnPropertyChanged(nameof(CanSales));
        OnPropertyChanged(nameof(CanPurchases));
        OnPropertyChanged(nameof(CanInventory));
        OnPropertyChanged(nameof(CanAccounting));
        OnPropertyChanged(nameof(CanReports));
        OnPropertyChanged(nameof(CanBackup));
        OnPropertyChanged(nameof(CanUsers));
    }

    /// <summary>
    /// Filled during InitializeAsync and read when the status message is built at sign-in.
    /// </summary>
    private string? _licenseNotice = string.Empty;

    /// <summary>
    /// Builds a new page view model for the named module, shows it, then awaits its load.
    /// </summary>
    public async Task NavigateAsync(string module)
    {
        // Both guards apply, so a command fired before sign-in, or without a business, is ignored.
        if (!ShowNavigation) return;
        if (ActiveContext is null) return;

        // Set before the switch, so an unrecognised module name changes the title but leaves the
        // current page in place.
        PageTitle = module;
        switch (module)
        {
            case "Dashboard":
                // Each case shows the page before loading it, so it appears while its data is
                // still arriving.
                var dash = new DashboardViewModel(_services, ActiveContext);
                CurrentViewModel = dash;
                await dash.LoadAsync();
                break;

            case "Sales & POS":
                var sales = new SalesPosViewModel(_services, ActiveContext, msg => StatusMessage = msg);
                CurrentViewModel = sales;
                await sales.LoadAsync();
                break;

            case "Invoice Design":
                var design = new InvoiceDesignViewModel(_services, ActiveContext, msg => StatusMessage = msg);
                CurrentViewModel = design;
                await design.LoadAsync();
                break;

            case "Sales History":
                // The history page gets the user id and whether that user may cancel sales.
                var history = new SalesHistoryViewModel(_services, ActiveContext, msg => StatusMessage = msg,
                    CurrentUser?.Id, _permissions.Contains("Sales.Cancel"));
                CurrentViewModel = history;
                await history.LoadAsync();
                break;

            case "Purchases":
                var purchase = new PurchaseViewModel(_services, ActiveContext, msg => StatusMessage = msg);
                CurrentViewModel = purchase;
                await purchase.LoadAsync();
                break;

            case "Products & Inventory":
                // The product page gets separate edit and adjust rights from the permission set.
                var products = new ProductsViewModel(_services, ActiveContext,
                    CurrentUser?.Id,
                    _permissions.Contains("Inventory.EditProduct"),
                    _permissions.Contains("Inventory.Adjust"),
                    msg => StatusMessage = msg);
                CurrentViewModel = products;
                await products.LoadAsync();
                break;

            case "Customers & Suppliers":
                var parties = new PartiesViewModel(_services, ActiveContext, msg => StatusMessage = msg);
                CurrentViewModel = parties;
                await parties.LoadAsync();
                break;

            case "Accounting":
                var accounting = new AccountingViewModel(_services, ActiveContext);
                CurrentViewModel = accounting;
                await accounting.LoadAsync();
                break;

            case "GST Centre":   // label swaps to "Sales Tax Centre" at the sidebar for US
                // One module key serves both editions. The US branch overwrites the title with its
                // own tax name.
                if (IsUsEdition)
                {
                    var us = new SalesTaxCentreViewModel(_services, ActiveContext);
                    CurrentViewModel = us;
                    PageTitle = "Sales Tax Centre";
                    await us.LoadAsync();
                }
                else
                {
                    var gst = new GstCentreViewModel(_services, ActiveContext);
                    CurrentViewModel = gst;
                    await gst.LoadAsync();
                }
                break;

            case "Backup & Migration":
                var backup = new BackupAndMigrationViewModel(_services, ActiveContext, msg => StatusMessage = msg);
                CurrentViewModel = backup;
                await backup.LoadAsync();
                break;

            case "Users & Settings":
                var settings = new UsersAndSettingsViewModel(_services, ActiveContext, msg => StatusMessage = msg);
                CurrentViewModel = settings;
                await settings.LoadAsync();
                break;

            case "Returns & Transfers":
                var rt = new ReturnsAndTransfersViewModel(_services, ActiveContext, msg => StatusMessage = msg);
                CurrentViewModel = rt;
                await rt.LoadAsync();
                break;
        }
    }
}

/// <summary>A bell entry (announcement / update event).</summary>
public sealed class NotificationItem : BaseViewModel
{
    private bool _isSeen;
    /// <summary>
    /// Copies the seen flag once. Changing IsSeen later changes only this wrapper, not Model.
    /// </summary>
    public NotificationItem(AppNotification n) { Model = n; _isSeen = n.IsSeen; }
    public AppNotification Model { get; }
    public Guid Id => Model.Id;
    public string Title => Model.Title;
    public string Body => Model.Body;
    public string? Link => Model.Link;
    public bool HasLink => !string.IsNullOrWhiteSpace(Link);
    /// <summary>
    /// Converts UTC to local time and prints day, short month, year and a 24-hour time.
    /// </summary>
    public string When => Model.PublishedAtUtc.ToLocalTime().ToString("dd MMM yyyy, HH:mm");
    /// <summary>
    /// Matching is exact and case-sensitive; any other kind falls back to the news icon and label.
    /// </summary>
    public string Icon => Model.Kind switch
    {
        "update" => "⬆",
        "installed" => "✅",
        "feature" => "✨",
        "tip" => "💡",
        "maintenance" => "🛠",
        "warning" => "⚠",
        _ => "📢"
    };
    public string KindLabel => Model.Kind switch
    {
        "update" => "Update",
        "installed" => "Updated",
        "feature" => "New feature",
        "tip" => "Tip",
        "maintenance" => "Maintenance",
        "warning" => "Important",
        _ => "News"
    };
    /// <summary>
    /// IsUnseen is raised only when the seen flag actually changes.
    /// </summary>
    public bool IsSeen { get => _isSeen; set { if (SetProperty(ref _isSeen, value)) OnPropertyChanged(nameof(IsUnseen)); } }
    public bool IsUnseen => !IsSeen;
}

/// <summary>
/// Notifications & updates: manual check, restart & update, auto-install toggle,
/// news items (with optional links), and release history.
/// </summary>
public sealed class NotificationsViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    /// <summary>
    /// Writes a message to the shell's status bar.
    /// </summary>
    private readonly Action<string> _notify;

    public ObservableCollection<NotificationItem> Items { get; } = new();
    public ObservableCollection<FeedRelease> History { get; } = new();

    public NotificationsViewModel(IServiceProvider services, UpdateManager updates, Action<string> notify,
        Action reportProblem)
    {
        _services = services;
        _notify = notify;
        Updates = updates;

        CheckNowCommand = new AsyncRelayCommand(_ => CheckNowAsync());
        // Download is enabled only when an update exists, is not yet ready and is not already
        // downloading.
        DownloadCommand = new AsyncRelayCommand(_ => Updates.DownloadAsync(),
            _ => Updates.HasUpdate && !Updates.IsReady && !Updates.IsDownloading);
        InstallNowCommand = new RelayCommand(_ => InstallNow(), _ => Updates.IsReady);
        MarkAllReadCommand = new AsyncRelayCommand(_ => MarkAllReadAsync());
        OpenItemCommand = new AsyncRelayCommand(p => OpenAsync(p as NotificationItem));
        OpenLinkCommand = new RelayCommand(p => OpenLink(p as NotificationItem));
        ReportProblemCommand = new RelayCommand(_ => reportProblem());

        // Keep the page in sync with background refreshes.
        updates.NotificationsChanged += () => _ = LoadAsync();
    }

    public UpdateManager Updates { get; }
    public bool AutoInstall
    {
        get => Updates.AutoInstall;
        // The save is not awaited. The change event fires at once, so the getter may read the old
        // value until the save completes.
        set { _ = Updates.SetAutoInstallAsync(value); OnPropertyChanged(nameof(AutoInstall)); }
    }

    /// <summary>"You have LannoLin x.y.z" header.</summary>
    public string VersionText => "You have LannoLin " + Updates.CurrentVersion;

    /// <summary>
    /// Recomputed on read; Fill raises it after the list is rebuilt.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;

    public AsyncRelayCommand CheckNowCommand { get; }
    public AsyncRelayCommand DownloadCommand { get; }
    public RelayCommand InstallNowCommand { get; }
    public AsyncRelayCommand MarkAllReadCommand { get; }
    public AsyncRelayCommand OpenItemCommand { get; }
    public RelayCommand OpenLinkCommand { get; }
    public RelayCommand ReportProblemCommand { get; }

    /// <summary>Reloads the feed cache: inbox news + release history.</summary>
    public async Task LoadAsync()
    {
        // Both feeds are read inside one scope, and the results are applied afterwards.
        using var scope = _services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<LannoLin.Infrastructure.Updates.IAppUpdateService>();
        var list = await svc.GetNotificationsAsync();
        var history = await svc.GetReleaseHistoryAsync();

        void Fill()
        {
            Items.Clear();
            foreach (var n in list) Items.Add(new NotificationItem(n));
            History.Clear();
            foreach (var r in history) History.Add(r);
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(VersionText));
        }

        // Runs Fill on the UI thread, since a reload can be started by a background
        // NotificationsChanged event. With no current application, nothing is filled.
        System.Windows.Application.Current?.Dispatcher.Invoke(Fill);
    }

    private async Task CheckNowAsync()
    {
        // Checks, then reloads the lists, then reports the manager's resulting status.
        await Updates.CheckNowAsync();
        await LoadAsync();
        _notify(Updates.Status);
    }

    private void InstallNow()
    {
        // Anything but OK cancels. When InstallNow returns false, the manager's status is shown
        // instead.
        if (MessageBox.Show(
                $"LannoLin will make a backup of your data, close, install version {Updates.Available?.Version} and open again.\n\nSave any bill you are working on first. Continue?",
                "Restart & update", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        if (!Updates.InstallNow()) _notify(Updates.Status);
    }

    private async Task OpenAsync(NotificationItem? item)
    {
        // Null or already-seen items return early, so the store is not asked to mark them a second
        // time.
        if (item is null || item.IsSeen) return;
        using var scope = _services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<LannoLin.Infrastructure.Updates.IAppUpdateService>();
        await svc.MarkSeenAsync(item.Id);
        item.IsSeen = true;
        // Recomputes the unread count after the item is marked in the store.
        await Updates.RefreshUnreadAsync();
    }

    private async Task MarkAllReadAsync()
    {
        using var scope = _services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<LannoLin.Infrastructure.Updates.IAppUpdateService>();
        await svc.MarkAllSeenAsync();
        // Local items are flagged only after the store call succeeds, and the unread count is
        // refreshed last.
        foreach (var n in Items) n.IsSeen = true;
        await Updates.RefreshUnreadAsync();
    }

    private static void OpenLink(NotificationItem? item)
    {
        var link = item?.Link;
        if (string.IsNullOrWhiteSpace(link)) return;
        // Only open https web links.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps)
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
    }
}
