/*
 * Backs the parties screen: customer and supplier grids, one shared add/edit form, a payment form
 * and the recent payment history of the selected party. Selecting a row copies that party into the
 * form through the SelectedCustomer or SelectedSupplier setter, which then calls
 * OnSelectionChanged to reset the payment fields, raise notices for the derived display properties
 * and start a history reload. Each command opens its own DI scope and calls a party or payment
 * service. On success it reports through Feedback and the notify callback and reloads the grids
 * with LoadAsync, which restores the prior selection by Id. IsUs, read from the active business's
 * tax regime, decides whether GSTIN or sales-tax exemption values are sent.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Engines;
using LannoLin.Application.Services;
using LannoLin.Domain.Entities;
using LannoLin.Domain.Enums;

namespace LannoLin.Desktop.ViewModels;

/// <summary>
/// The customers/suppliers masters: a grid to pick a party from, a form to
/// add/edit it, and recording the actual money movement
/// (<see cref="RecordPaymentCommand"/> below, via <see cref="IPartyPaymentService"/>).
///
/// The GSTIN is only saved for India; the tax-exempt/certificate pair applies
/// only when `IsUs`.
/// </summary>
public sealed class PartiesViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    /// <summary>
    /// Receives each success message after Feedback is set; exception messages go only to Feedback.
    /// </summary>
    private readonly Action<string> _notify;

    // Add/edit form state.
    private string _partyName = string.Empty;
    private string _partyMobile = string.Empty;
    private string _partyGstin = string.Empty;
    private bool _partyIsTaxExempt;
    private string _partyExemptionCertificate = string.Empty;
    private string _partyAddress = string.Empty;
    /// <summary>
    /// Holds the last success or error text; every command's catch writes the exception message
    /// here instead of letting it propagate.
    /// </summary>
    private string _feedback = string.Empty;
    /// <summary>
    /// ClearForm writes these directly to skip the setters, and LoadAsync nulls them to force the
    /// setters to run again.
    /// </summary>
    private Customer? _selectedCustomer;
    private Supplier? _selectedSupplier;

    // Payment form state.
    private decimal _payAmount;
    /// <summary>
    /// Starts as Cash and is never reset by OnSelectionChanged, so the last chosen mode carries
    /// over between parties.
    /// </summary>
    private PaymentMode _payMode = PaymentMode.Cash;
    private string _payReference = string.Empty;

    // ----- list sources -----
    public ObservableCollection<Customer> Customers { get; } = new();
    public ObservableCollection<Supplier> Suppliers { get; } = new();
    public ObservableCollection<PartyPaymentHistoryRow> PaymentHistory { get; } = new();

    // ----- party form fields -----
    public string PartyName
    {
        get => _partyName;
        set => SetProperty(ref _partyName, value);
    }
    public string PartyMobile
    {
        get => _partyMobile;
        set => SetProperty(ref _partyMobile, value);
    }
    public string PartyGstin
    {
        get => _partyGstin;
        set => SetProperty(ref _partyGstin, value);
    }
    /// <summary>
    /// Any regime other than UsSalesTax counts as India, so IsIndia is simply the negation.
    /// </summary>
    public bool IsUs => _ctx.Business.TaxRegime == TaxRegime.UsSalesTax;
    public bool IsIndia => !IsUs;
    public bool PartyIsTaxExempt
    {
        get => _partyIsTaxExempt;
        set => SetProperty(ref _partyIsTaxExempt, value);
    }
    public string PartyExemptionCertificate
    {
        get => _partyExemptionCertificate;
        set => SetProperty(ref _partyExemptionCertificate, value);
    }
    public string PartyAddress
    {
        get => _partyAddress;
        set => SetProperty(ref _partyAddress, value);
    }
    public string Feedback
    {
        get => _feedback;
        set => SetProperty(ref _feedback, value);
    }

    /// <summary>Exactly one of these is set at a time (grid selection drives it), or
    /// neither (a blank, new-party form). Choosing a row in one grid clears the
    /// other.</summary>
    public Customer? SelectedCustomer
    {
        get => _selectedCustomer;
        set
        {
            // SetProperty returns false for an unchanged value, so reselecting the same customer
            // does nothing; a null value also stops here, leaving the form fields and the supplier
            // selection as they were.
            if (!SetProperty(ref _selectedCustomer, value) || value is null) return;
            // The supplier field is cleared directly rather than through its setter, which would
            // ignore null anyway; the explicit notice keeps the supplier grid binding in sync.
            _selectedSupplier = null;
            OnPropertyChanged(nameof(SelectedSupplier));
            PartyName = value.Name;
            PartyMobile = value.Mobile;
            // Null GSTIN and certificate become empty strings, so the text bindings never receive
            // null.
            PartyGstin = value.Gstin ?? string.Empty;
            PartyAddress = value.BillingAddress;
            PartyIsTaxExempt = value.IsSalesTaxExempt;
            PartyExemptionCertificate = value.TaxExemptionCertificate ?? string.Empty;
            OnSelectionChanged();
        }
    }
    public Supplier? SelectedSupplier
    {
        get => _selectedSupplier;
        set
        {
            if (!SetProperty(ref _selectedSupplier, value) || value is null) return;
            _selectedCustomer = null;
            OnPropertyChanged(nameof(SelectedCustomer));
            PartyName = value.Name;
            PartyMobile = value.Mobile;
            PartyGstin = value.Gstin ?? string.Empty;
            // Suppliers carry Address where customers carry BillingAddress, and both feed the same
            // PartyAddress field.
            PartyAddress = value.Address;
            PartyIsTaxExempt = false; // not modeled for Suppliers
            PartyExemptionCertificate = string.Empty;
            OnSelectionChanged();
        }
    }

    public bool HasSelection => SelectedCustomer is not null || SelectedSupplier is not null;

    /// <summary>True when nothing is selected — the form is open as a brand-new party.</summary>
    public bool IsAdding => !HasSelection;
    public string FormTitle => SelectedCustomer is not null ? "Edit customer" : SelectedSupplier is not null ? "Edit supplier" : "Add Customer / Supplier";

    // ----- payment form -----
    public decimal SelectedBalance => SelectedCustomer?.CurrentBalance ?? SelectedSupplier?.CurrentBalance ?? 0m;
    public string PaymentTitle => SelectedCustomer is not null ? $"Receive payment from {SelectedCustomer.Name}" : SelectedSupplier is not null ? $"Pay {SelectedSupplier.Name}" : "Select a customer or supplier";
    public string PaymentButtonText => SelectedSupplier is not null ? "Record payment made" : "Record payment received";
    /// <summary>
    /// The same balance is labelled as outstanding for a customer and as owed for a supplier.
    /// </summary>
    public string BalanceText => SelectedCustomer is not null ? $"Outstanding: {Helpers.Money.Format(SelectedBalance)}" : SelectedSupplier is not null ? $"You owe: {Helpers.Money.Format(SelectedBalance)}" : string.Empty;
    /// <summary>
    /// Lists every PaymentMode value for the mode picker.
    /// </summary>
    public IReadOnlyList<PaymentMode> PaymentModes { get; } = Enum.GetValues<PaymentMode>();

    public decimal PayAmount
    {
        get => _payAmount;
        set => SetProperty(ref _payAmount, value);
    }
    public PaymentMode PayMode
    {
        get => _payMode;
        set => SetProperty(ref _payMode, value);
    }
    public string PayReference
    {
        get => _payReference;
        set => SetProperty(ref _payReference, value);
    }

    public AsyncRelayCommand AddCustomerCommand { get; }
    public AsyncRelayCommand AddSupplierCommand { get; }
    public AsyncRelayCommand SaveChangesCommand { get; }
    public RelayCommand NewPartyCommand { get; }
    public AsyncRelayCommand RecordPaymentCommand { get; }

    public PartiesViewModel(IServiceProvider services, ActiveBusinessContext ctx, Action<string> notify)
    {
        _services = services;
        _ctx = ctx;
        _notify = notify;
        AddCustomerCommand = new AsyncRelayCommand(_ => AddCustomerAsync());
        AddSupplierCommand = new AsyncRelayCommand(_ => AddSupplierAsync());
        SaveChangesCommand = new AsyncRelayCommand(_ => SaveChangesAsync());
        NewPartyCommand = new RelayCommand(_ => ClearForm());
        RecordPaymentCommand = new AsyncRelayCommand(_ => RecordPaymentAsync());
    }

    private void OnSelectionChanged()
    {
        // Pre-fills the amount with a positive balance only: a balance of 1500 gives 1500, while 0
        // or -200 gives 0.
        PayAmount = SelectedBalance > 0 ? SelectedBalance : 0m;
        PayReference = string.Empty;
        // These are computed, setter-less properties, so their change notices must be raised by
        // hand whenever the selection moves.
        foreach (var prop in new[] { nameof(HasSelection), nameof(IsAdding), nameof(FormTitle), nameof(SelectedBalance), nameof(PaymentTitle), nameof(PaymentButtonText), nameof(BalanceText) })
            OnPropertyChanged(prop);
        // The history load is not awaited, so the caller returns before the rows arrive.
        _ = LoadHistoryAsync();
    }

    private void ClearForm()
    {
        // Both fields are cleared directly because the setters return early on null; the notices
        // then clear the grid selections.
        _selectedCustomer = null;
        _selectedSupplier = null;
        OnPropertyChanged(nameof(SelectedCustomer));
        OnPropertyChanged(nameof(SelectedSupplier));
        // The chained assignment routes empty text through each of the five setters, so every
        // bound box refreshes.
        PartyName = PartyMobile = PartyGstin = PartyAddress = PartyExemptionCertificate = string.Empty;
        PartyIsTaxExempt = false;
        PaymentHistory.Clear();
        // With no party selected, PayAmount becomes 0, the titles fall back to their blank-form
        // text and the history stays empty.
        OnSelectionChanged();
    }

    /// <summary>Reloads the two grids from the DB, preserving whichever party (if
    /// any) was selected before by Id, so an add/edit/payment doesn't bounce the
    /// selection back to nothing.</summary>
    public async Task LoadAsync()
    {
        // Ids are captured first because the reload replaces every party object, so the old
        // instances could not be matched by reference.
        var selCustomerId = SelectedCustomer?.Id;
        var selSupplierId = SelectedSupplier?.Id;
        using var scope = _services.CreateScope();
        var party = scope.ServiceProvider.GetRequiredService<IPartyService>();

        Customers.Clear();
        foreach (var c in await party.GetCustomersAsync(_ctx.Business.Id))
            Customers.Add(c);

        Suppliers.Clear();
        foreach (var s in await party.GetSuppliersAsync(_ctx.Business.Id))
            Suppliers.Add(s);

        // Restore selection by Id, so an edit/payment doesn't leave the grid
        // pointing at nothing.
        if (selCustomerId is not null)
        {
            _selectedCustomer = null; // force the setter to re-run so PaymentHistory loads
            // If the customer no longer exists, FirstOrDefault gives null and the setter returns
            // early, leaving the selection null while the form keeps its previous text.
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == selCustomerId);
        }
        else if (selSupplierId is not null)
        {
            _selectedSupplier = null;
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == selSupplierId);
        }
    }

    private async Task LoadHistoryAsync()
    {
        PaymentHistory.Clear();
        // The customer Id takes precedence; with neither selected, the history is left empty.
        var id = SelectedCustomer?.Id ?? SelectedSupplier?.Id;
        if (id is null) return;
        using var scope = _services.CreateScope();
        var payments = scope.ServiceProvider.GetRequiredService<IPartyPaymentService>();
        var rows = await payments.GetHistoryAsync(_ctx.Business.Id, id.Value, 20);
        foreach (var r in rows)
            PaymentHistory.Add(r);
    }

    private async Task AddCustomerAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            var party = scope.ServiceProvider.GetRequiredService<IPartyService>();
            // GSTIN is sent as null under the US regime, and exemption is only passed as true for
            // US businesses. The state code comes from the GSTIN when one can be extracted, else
            // the business's; the last argument opens the party with a 0 balance.
            var gst = scope.ServiceProvider.GetRequiredService<IGstEngine>();
            var customer = await party.CreateCustomerAsync(_ctx.Business.Id, PartyName, PartyMobile, IsUs ? null : PartyGstin,
                PartyAddress, _ctx.Business.StateName, gst.ExtractStateCodeFromGstin(IsUs ? string.Empty : PartyGstin) ?? _ctx.Business.StateCode, 0m, isSalesTaxExempt: IsUs && PartyIsTaxExempt, taxExemptionCertificate: PartyExemptionCertificate);
            // The message uses the name returned by the service, not the form text.
            Feedback = $"Customer '{customer.Name}' added.";
            _notify(Feedback);
            // ClearForm runs before LoadAsync, so there is no selection to restore and the new
            // party is not auto-selected.
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    private async Task AddSupplierAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            var party = scope.ServiceProvider.GetRequiredService<IPartyService>();
            var gst = scope.ServiceProvider.GetRequiredService<IGstEngine>();
            // Applies the same GSTIN and state-code rule as customers, but with no opening balance
            // or exemption arguments.
            var supplier = await party.CreateSupplierAsync(_ctx.Business.Id, PartyName, PartyMobile, IsUs ? null : PartyGstin,
                PartyAddress, _ctx.Business.StateName, gst.ExtractStateCodeFromGstin(IsUs ? string.Empty : PartyGstin) ?? _ctx.Business.StateCode);
            Feedback = $"Supplier '{supplier.Name}' added.";
            _notify(Feedback);
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    private async Task SaveChangesAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            var party = scope.ServiceProvider.GetRequiredService<IPartyService>();
            // With no selection the method returns before any message or reload, so saving a blank
            // form does nothing.
            if (SelectedCustomer is not null)
                await party.UpdateCustomerAsync(_ctx.Business.Id, SelectedCustomer.Id, PartyName, PartyMobile,
                    IsUs ? null : PartyGstin, PartyAddress, isSalesTaxExempt: IsUs && PartyIsTaxExempt, taxExemptionCertificate: PartyExemptionCertificate);
            else if (SelectedSupplier is not null)
                await party.UpdateSupplierAsync(_ctx.Business.Id, SelectedSupplier.Id, PartyName, PartyMobile,
                    IsUs ? null : PartyGstin, PartyAddress);
            else return;
            Feedback = $"'{PartyName}' saved.";
            _notify(Feedback);
            // Reloading re-selects the edited party by Id, which copies the stored values back
            // into the form.
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    private async Task RecordPaymentAsync()
    {
        // A named feature switch is checked before the try block; when it is off, only Feedback is
        // set and the notify callback is skipped.
        if (Services.UpdateManager.IsOff("party_payments")) { Feedback = "This feature is temporarily switched off by ValvaFen while a fix is prepared. It will come back automatically."; return; }
        try
        {
            if (!HasSelection) { Feedback = "Select a customer or supplier first."; return; }
            using var scope = _services.CreateScope();
            var payments = scope.ServiceProvider.GetRequiredService<IPartyPaymentService>();
            // The customer Id takes precedence; the null-forgiving supplier access runs only when
            // no customer is selected, and the HasSelection check above then guarantees a
            // supplier.
            var req = new PartyPaymentRequest(_ctx.Business.Id, _ctx.DefaultBranch.Id, _ctx.CurrentFinancialYear.Id,
                (SelectedCustomer?.Id ?? SelectedSupplier!.Id),
                DateOnly.FromDateTime(DateTime.Today), PayAmount, PayMode, PayReference);
            // The same request goes to the receive or pay call depending on which grid the
            // selection came from.
            var result = SelectedCustomer is not null
                ? await payments.ReceiveFromCustomerAsync(req)
                : await payments.PayToSupplierAsync(req);
            // The message shows the amount and new balance returned by the service rather than the
            // form values.
            Feedback = $"{result.VoucherNumber}: {Helpers.Money.Format(result.Amount)} recorded. Balance now {Helpers.Money.Format(result.NewBalance)}.";
            _notify(Feedback);
            // Reloading re-selects the party, so OnSelectionChanged sets PayAmount to the new
            // balance, clears the reference and reloads the history.
            await LoadAsync();
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }
}
