using System.Text;
using LannoLin.Domain.Enums;

namespace LannoLin.Application.Services;

/// <summary>
/// Input payload for first-time company setup.
/// </summary>
/// <param name="UsTaxLocation">
/// The starting sales-tax jurisdiction for a U.S. company.
/// </param>
public sealed record InitialSetupRequest(
    string BusinessName,
    string LegalName,
    BusinessType BusinessType,
    string Category,
    string OwnerName,
    string Address,
    string StateName,
    string StateCode,
    string District,
    string PinCode,
    string Mobile,
    string Email,
    bool IsGstRegistered,
    string Gstin,
    string Pan,
    DateOnly FinancialYearStart,
    DateOnly FinancialYearEnd,
    string InvoicePrefix,
    string AdminUsername,
    string AdminPassword,
    TaxRegime TaxRegime = TaxRegime.IndiaGst,
    string? TaxRegistrationNumber = null,
    UsTaxLocationInput? UsTaxLocation = null)
{
    /// <summary>
    /// Prints every member except the administrator password, so logging the payload
    /// does not put the password in a log file.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Starts with no leading separator and returns true, the shape the record's generated
        // ToString expects from PrintMembers; new members must be appended here by hand or they
        // never show up in the output.
        builder.Append("BusinessName = ").Append(BusinessName);
        builder.Append(", LegalName = ").Append(LegalName);
        builder.Append(", BusinessType = ").Append(BusinessType.ToString());
        builder.Append(", Category = ").Append(Category);
        builder.Append(", OwnerName = ").Append(OwnerName);
        builder.Append(", Address = ").Append(Address);
        builder.Append(", StateName = ").Append(StateName);
        builder.Append(", StateCode = ").Append(StateCode);
        builder.Append(", District = ").Append(District);
        builder.Append(", PinCode = ").Append(PinCode);
        builder.Append(", Mobile = ").Append(Mobile);
        builder.Append(", Email = ").Append(Email);
        builder.Append(", IsGstRegistered = ").Append(IsGstRegistered.ToString());
        builder.Append(", Gstin = ").Append(Gstin);
        builder.Append(", Pan = ").Append(Pan);
        builder.Append(", FinancialYearStart = ").Append(FinancialYearStart.ToString());
        builder.Append(", FinancialYearEnd = ").Append(FinancialYearEnd.ToString());
        builder.Append(", InvoicePrefix = ").Append(InvoicePrefix);
        builder.Append(", AdminUsername = ").Append(AdminUsername);
        // Keep this literal: the point of this override is that the password value is never
        // appended, so the log output has only a fixed marker.
        builder.Append(", AdminPassword = [REDACTED]");
        builder.Append(", TaxRegime = ").Append(TaxRegime.ToString());
        // A null registration number appends nothing, leaving "TaxRegistrationNumber = " with an
        // empty value.
        builder.Append(", TaxRegistrationNumber = ").Append(TaxRegistrationNumber);
        // Cast to object so the nested record is rendered through its own ToString; a null
        // location appends nothing.
        builder.Append(", UsTaxLocation = ").Append((object?)UsTaxLocation);
        return true;
    }
}

/// <summary>
/// The area / jurisdiction for the first U.S. sales-tax location.
/// </summary>
/// <param name="CityRatePercent">
/// Whole-number percent, e.g. <c>6.75</c>.
/// </param>
public sealed record UsTaxLocationInput(
    string Name,
    string? County,
    string? City,
    decimal StateRatePercent,
    decimal CountyRatePercent,
    decimal CityRatePercent,
    decimal SpecialRatePercent);
