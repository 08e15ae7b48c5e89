namespace LannoLin.Desktop.Views;

// Page views: their XAML is under Views/, bound to the page view models through App.xaml's DataTemplates.
public partial class LoginView { public LoginView() => InitializeComponent(); }
public partial class SetupWizardView { public SetupWizardView() => InitializeComponent(); }
public partial class DashboardView { public DashboardView() => InitializeComponent(); }
public partial class SalesPosView { public SalesPosView() => InitializeComponent(); }
public partial class InvoiceDesignView { public InvoiceDesignView() => InitializeComponent(); }
public partial class SalesHistoryView { public SalesHistoryView() => InitializeComponent(); }
public partial class PurchaseView { public PurchaseView() => InitializeComponent(); }
public partial class ProductsView { public ProductsView() => InitializeComponent(); }
public partial class PartiesView { public PartiesView() => InitializeComponent(); }
public partial class ReturnsAndTransfersView { public ReturnsAndTransfersView() => InitializeComponent(); }
public partial class AccountingView { public AccountingView() => InitializeComponent(); }
public partial class GstCentreView { public GstCentreView() => InitializeComponent(); }
public partial class SalesTaxCentreView { public SalesTaxCentreView() => InitializeComponent(); }
public partial class BackupAndMigrationView { public BackupAndMigrationView() => InitializeComponent(); }
public partial class UsersAndSettingsView { public UsersAndSettingsView() => InitializeComponent(); }
public partial class NotificationsView { public NotificationsView() => InitializeComponent(); }
