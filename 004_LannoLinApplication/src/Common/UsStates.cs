/*
 * A fixed table of US state codes, names and state-level sales-tax rates, with a case-insensitive
 * lookup by code.
 */
namespace LannoLin.Application.Common;

/// <summary>A struct: callers read Find(..) as a nullable value (usH.Value.Code).</summary>
public readonly record struct UsState(string Code, string Name, decimal DefaultRatePercent);

/// <summary>The 50 states and DC with the state-level base sales-tax rate only; local rates come from the jurisdiction.</summary>
public static class UsStates
{
    /// <summary>
    /// Rates are percents, so 7.25m means 7.25%, and several states carry 0m; entries are ordered
    /// by state name.
    /// </summary>
    public static readonly IReadOnlyList<UsState> All =
    [
        new("AL", "Alabama", 4m), new("AK", "Alaska", 0m), new("AZ", "Arizona", 5.6m), new("AR", "Arkansas", 6.5m),
        new("CA", "California", 7.25m), new("CO", "Colorado", 2.9m), new("CT", "Connecticut", 6.35m), new("DE", "Delaware", 0m),
        new("DC", "District of Columbia", 6m), new("FL", "Florida", 6m), new("GA", "Georgia", 4m), new("HI", "Hawaii", 4m),
        new("ID", "Idaho", 6m), new("IL", "Illinois", 6.25m), new("IN", "Indiana", 7m), new("IA", "Iowa", 6m),
        new("KS", "Kansas", 6.5m), new("KY", "Kentucky", 6m), new("LA", "Louisiana", 5m), new("ME", "Maine", 5.5m),
        new("MD", "Maryland", 6m), new("MA", "Massachusetts", 6.25m), new("MI", "Michigan", 6m), new("MN", "Minnesota", 6.875m),
        new("MS", "Mississippi", 7m), new("MO", "Missouri", 4.225m), new("MT", "Montana", 0m), new("NE", "Nebraska", 5.5m),
        new("NV", "Nevada", 6.85m), new("NH", "New Hampshire", 0m), new("NJ", "New Jersey", 6.625m), new("NM", "New Mexico", 4.875m),
        new("NY", "New York", 4m), new("NC", "North Carolina", 4.75m), new("ND", "North Dakota", 5m), new("OH", "Ohio", 5.75m),
        new("OK", "Oklahoma", 4.5m), new("OR", "Oregon", 0m), new("PA", "Pennsylvania", 6m), new("RI", "Rhode Island", 7m),
        new("SC", "South Carolina", 6m), new("SD", "South Dakota", 4.2m), new("TN", "Tennessee", 7m), new("TX", "Texas", 6.25m),
        new("UT", "Utah", 6.1m), new("VT", "Vermont", 6m), new("VA", "Virginia", 5.3m), new("WA", "Washington", 6.5m),
        new("WV", "West Virginia", 6m), new("WI", "Wisconsin", 5m), new("WY", "Wyoming", 4m),
    ];

    /// <summary>
    /// Trims the code and ignores case, so " ca " finds California; null, blank or unknown codes
    /// give null. The cast to UsState? before FirstOrDefault makes a miss null instead of a default
    /// struct with null text and a zero rate.
    /// </summary>
    public static UsState? Find(string? code) =>
        All.Where(s => string.Equals(s.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase)).Select(s => (UsState?)s).FirstOrDefault();
}
