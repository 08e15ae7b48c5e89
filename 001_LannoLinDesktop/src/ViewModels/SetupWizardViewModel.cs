/*
 * Collects the details for a business's first-time setup in India or US mode and submits them as
 * one request. Choosing a country swaps the state list, resets the default state, and raises
 * notices for every label derived from IsUs. Choosing a US state seeds the state tax rate, and any
 * rate change refreshes the combined rate text. CompleteSetupAsync works out the financial year
 * and builds a US tax location only in US mode. It then calls the setup service in a new scope and
 * passes the resulting context to the caller's callback. Any failure is shown in ErrorMessage.
 */
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Common;
using LannoLin.Application.Services;
using LannoLin.Domain.Enums;

namespace LannoLin.Desktop.ViewModels;

public sealed class SetupWizardViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    /// <summary>
    /// Awaited only after setup succeeds, and receives the newly created business context.
    /// </summary>
    private readonly Func<ActiveBusinessContext, Task> _onCompleted;

    public IReadOnlyList<string> Countries { get; } = ["India", "United States"];
    private string _selectedCountry = "India";
    /// <summary>
    /// Holds either list of "code - name" entries for the selected country.
    /// </summary>
    private IReadOnlyList<string> _states;
    private string _selectedState;
    private decimal _stateRate;
    private decimal _countyRate;
    private decimal _cityRate;
    private decimal _specialRate;

    public SetupWizardViewModel(IServiceProvider services, Func<ActiveBusinessContext, Task> onCompleted)
    {
        _services = services;
        _onCompleted = onCompleted;
        CompleteSetupCommand = new AsyncRelayCommand(_ => CompleteSetupAsync());
        BusinessTypes = Enum.GetValues<BusinessType>().ToList();
        _states = IndiaStateItems;
        // Fields are set directly, so no notices fire and no rate is seeded. First throws if no
        // entry starts with "27".
        _selectedState = IndiaStateItems.First(s => s.StartsWith("27")); // Maharashtra default
    }

    /// <summary>
    /// A static initializer runs before any instance constructor, so this list is ready even though
    /// it is declared below the constructor.
    /// </summary>
    private static readonly IReadOnlyList<string> IndiaStateItems =
        IndianStates.All.Select(s => $"{s.Code} - {s.Name}").ToList();

    private static readonly IReadOnlyList<string> UsStateItems =
        UsStates.All.Select(s => $"{s.Code} - {s.Name}").ToList();

    public string SelectedCountry
    {
        get => _selectedCountry;
        set
        {
            if (!SetProperty(ref _selectedCountry, value)) return;
            // The state list is swapped before the selection, so the new selection is an entry of
            // the list shown.
            States = IsUs ? UsStateItems : IndiaStateItems;
            // Goes through the SelectedState setter, so in US mode choosing CA also seeds
            // StateRatePercent. By this point SetProperty has stored the country, so IsUs reflects
            // the new choice.
            SelectedState = IsUs ? UsStateItems.First(s => s.StartsWith("CA")) : IndiaStateItems.First(s => s.StartsWith("27"));
            // These properties are computed from IsUs and have no backing field, so their notices
            // are raised here by hand.
            OnPropertyChanged(nameof(IsUs));
            OnPropertyChanged(nameof(IsIndia));
            OnPropertyChanged(nameof(StateLabel));
            OnPropertyChanged(nameof(DistrictLabel));
            OnPropertyChanged(nameof(PostalCodeLabel));
            OnPropertyChanged(nameof(MobileLabel));
            OnPropertyChanged(nameof(IntroText));
        }
    }

    public bool IsUs => SelectedCountry == "United States";
    public bool IsIndia => !IsUs;
    public string StateLabel => IsUs ? "State *" : "State (Place of Supply) *";
    public string DistrictLabel => IsUs ? "County" : "District";
    public string PostalCodeLabel => IsUs ? "ZIP code *" : "PIN code";
    public string MobileLabel => IsUs ? "Phone *" : "Mobile *";

    public IReadOnlyList<string> States
    {
        get => _states;
        private set => SetProperty(ref _states, value);
    }

    public string IntroText => IsUs
        ? "Complete your initial business setup to create your books (January–December year), sales tax settings, and inventory. Amounts are in US dollars."
        : "Complete your initial business setup to initialize your accounting books, GST configuration, and inventory.";

    public string BusinessName { get; set; } = string.Empty;
    public string LegalName { get; set; } = string.Empty;
    public BusinessType SelectedBusinessType { get; set; } = BusinessType.Pharmacy;
    public string Category { get; set; } = "General";
    public string OwnerName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string District { get; set; } = string.Empty;
    public string PinCode { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool IsGstRegistered { get; set; } = true;
    public string Gstin { get; set; } = string.Empty;
    public string InvoicePrefix { get; set; } = "INV";
    public string AdminUsername { get; set; } = "admin";
    public string AdminPassword { get; set; } = string.Empty;
    public string Ein { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;

    public string SelectedState
    {
        get => _selectedState;
        set
        {
            // Seeds a rate only in US mode. Switching back to India leaves the rates as they were.
            if (!SetProperty(ref _selectedState, value) || !IsUs || value is null) return;
            var code = value.Split(" - ", 2)[0];
            // An unknown code leaves the state rate unchanged.
            if (UsStates.Find(code) is { } s) StateRatePercent = s.DefaultRatePercent;
        }
    }

    public decimal StateRatePercent { get => _stateRate; set { if (SetProperty(ref _stateRate, value)) OnPropertyChanged(nameof(CombinedRateText)); } }
    public decimal CountyRatePercent { get => _countyRate; set { if (SetProperty(ref _countyRate, value)) OnPropertyChanged(nameof(CombinedRateText)); } }
    public decimal CityRatePercent { get => _cityRate; set { if (SetProperty(ref _cityRate, value)) OnPropertyChanged(nameof(CombinedRateText)); } }
    public decimal SpecialRatePercent { get => _specialRate; set { if (SetProperty(ref _specialRate, value)) OnPropertyChanged(nameof(CombinedRateText)); } }

    /// <summary>
    /// Sums the four rates and shows up to three decimals, so 6 + 1 + 0.25 + 0 becomes "7.25%".
    /// </summary>
    public string CombinedRateText =>
        $"Combined sales tax rate: {StateRatePercent + CountyRatePercent + CityRatePercent + SpecialRatePercent:0.###}%";

    public IReadOnlyList<BusinessType> BusinessTypes { get; }

    private string _errorMessage = string.Empty;
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    public AsyncRelayCommand CompleteSetupCommand { get; }

    private async Task CompleteSetupAsync()
    {
        try
        {
            ErrorMessage = string.Empty;
            // "CA - California" gives code "CA" and name "California". Without the separator, the
            // whole text is used as the name.
            var parts = SelectedState.Split(" - ", 2);
            var code = parts[0];
            var name = parts.Length > 1 ? parts[1] : SelectedState;

            DateOnly start, end;
            var today = DateTime.Today;
            if (IsUs)
            {
                // US books run January–December.
                start = new DateOnly(today.Year, 1, 1);
                end = new DateOnly(today.Year, 12, 31);
            }
            else
            {
                // Indian books run April to March. In February the year started the previous
                // April; from April onward it starts this April.
                var year = today.Month >= 4 ? today.Year : today.Year - 1;
                start = new DateOnly(year, 4, 1);
                end = new DateOnly(year + 1, 3, 31);
            }

            // In US mode, the location is named "City, CODE" when a city is entered, otherwise the
            // state name. The county comes from District.
            UsTaxLocationInput? usTax = IsUs
                ? new UsTaxLocationInput(
                    string.IsNullOrWhiteSpace(City) ? name : $"{City.Trim()}, {code}",
                    District, City,
                    StateRatePercent, CountyRatePercent, CityRatePercent, SpecialRatePercent)
                : null;

            using var scope = _services.CreateScope();
            var setupService = scope.ServiceProvider.GetRequiredService<IBusinessSetupService>();

            // In US mode the India-only fields are forced off or null, and in India mode the EIN
            // is dropped. Values typed before switching country are therefore not sent. PAN is
            // never sent.
            var request = new InitialSetupRequest(
                BusinessName,
                LegalName,
                SelectedBusinessType,
                Category,
                OwnerName,
                Address,
                name,
                code,
                District,
                PinCode,
                Mobile,
                Email,
                IsGstRegistered: IsIndia && IsGstRegistered,
                Gstin: IsIndia ? Gstin : null,
                Pan: null,
                FinancialYearStart: start,
                FinancialYearEnd: end,
                InvoicePrefix: InvoicePrefix,
                AdminUsername: AdminUsername,
                AdminPassword: AdminPassword,
                TaxRegime: IsUs ? TaxRegime.UsSalesTax : TaxRegime.IndiaGst,
                TaxRegistrationNumber: IsUs ? Ein : null,
                UsTaxLocation: usTax
            );

            // The callback runs only after setup returns. An exception from either call lands in
            // ErrorMessage.
            var ctx = await setupService.CompleteInitialSetupAsync(request);
            await _onCompleted(ctx);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }
}
