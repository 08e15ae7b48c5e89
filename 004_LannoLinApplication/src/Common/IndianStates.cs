/*
 * A fixed list of Indian states and union territories with their GST state codes, kept in
 * ascending code order. Codes are two-character strings with a leading zero where needed, so
 * comparisons must use the text, not a number.
 */
namespace LannoLin.Application.Common;

/// <summary>Code is the two-digit GST state code that also opens every GSTIN of that state.</summary>
public sealed record IndianState(string Code, string Name);

public static class IndianStates
{
    /// <summary>
    /// Not every number in the range has an entry, so lookups must handle a code that is not
    /// listed.
    /// </summary>
    public static readonly IReadOnlyList<IndianState> All =
    [
        new("01", "Jammu and Kashmir"), new("02", "Himachal Pradesh"), new("03", "Punjab"), new("04", "Chandigarh"),
        new("05", "Uttarakhand"), new("06", "Haryana"), new("07", "Delhi"), new("08", "Rajasthan"), new("09", "Uttar Pradesh"),
        new("10", "Bihar"), new("11", "Sikkim"), new("12", "Arunachal Pradesh"), new("13", "Nagaland"), new("14", "Manipur"),
        new("15", "Mizoram"), new("16", "Tripura"), new("17", "Meghalaya"), new("18", "Assam"), new("19", "West Bengal"),
        new("20", "Jharkhand"), new("21", "Odisha"), new("22", "Chhattisgarh"), new("23", "Madhya Pradesh"), new("24", "Gujarat"),
        new("26", "Dadra and Nagar Haveli and Daman and Diu"), new("27", "Maharashtra"), new("29", "Karnataka"), new("30", "Goa"),
        new("31", "Lakshadweep"), new("32", "Kerala"), new("33", "Tamil Nadu"), new("34", "Puducherry"),
        new("35", "Andaman and Nicobar Islands"), new("36", "Telangana"), new("37", "Andhra Pradesh"), new("38", "Ladakh"),
        new("97", "Other Territory"),
    ];
}
