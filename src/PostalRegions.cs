using System.Text.RegularExpressions;

namespace DALRIRIO.Licensing;

/// <summary>A state or province: its code is the one stored form, its name is what the list shows.</summary>
public sealed record RegionOption(string Code, string Name)
{
    public override string ToString() => Name;
}

/// <summary>The address form's countries, their region lists and postal-code formats.</summary>
public static class PostalRegions
{
    public static IReadOnlyList<string> Countries { get; } = new[]
    {
        "United States", "Canada", "Australia", "United Kingdom", "Ireland", "New Zealand",
        "Germany", "France", "Netherlands", "Other"
    };

    private static readonly IReadOnlyDictionary<string, RegionOption[]> Regions =
        new Dictionary<string, RegionOption[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["United States"] = Parse(
                "AL Alabama|AK Alaska|AZ Arizona|AR Arkansas|CA California|CO Colorado|CT Connecticut|DE Delaware|" +
                "DC District of Columbia|FL Florida|GA Georgia|HI Hawaii|ID Idaho|IL Illinois|IN Indiana|IA Iowa|" +
                "KS Kansas|KY Kentucky|LA Louisiana|ME Maine|MD Maryland|MA Massachusetts|MI Michigan|MN Minnesota|" +
                "MS Mississippi|MO Missouri|MT Montana|NE Nebraska|NV Nevada|NH New Hampshire|NJ New Jersey|" +
                "NM New Mexico|NY New York|NC North Carolina|ND North Dakota|OH Ohio|OK Oklahoma|OR Oregon|" +
                "PA Pennsylvania|RI Rhode Island|SC South Carolina|SD South Dakota|TN Tennessee|TX Texas|UT Utah|" +
                "VT Vermont|VA Virginia|WA Washington|WV West Virginia|WI Wisconsin|WY Wyoming"),
            ["Canada"] = Parse(
                "AB Alberta|BC British Columbia|MB Manitoba|NB New Brunswick|NL Newfoundland and Labrador|" +
                "NS Nova Scotia|NT Northwest Territories|NU Nunavut|ON Ontario|PE Prince Edward Island|QC Quebec|" +
                "SK Saskatchewan|YT Yukon"),
            ["Australia"] = Parse(
                "ACT Australian Capital Territory|NSW New South Wales|NT Northern Territory|QLD Queensland|" +
                "SA South Australia|TAS Tasmania|VIC Victoria|WA Western Australia")
        };

    private static readonly IReadOnlyDictionary<string, Regex> PostalFormats =
        new Dictionary<string, Regex>(StringComparer.OrdinalIgnoreCase)
        {
            ["United States"] = new(@"^\d{5}$"),
            ["Canada"] = new(@"^[A-Za-z]\d[A-Za-z] ?\d[A-Za-z]\d$"),
            ["Australia"] = new(@"^\d{4}$")
        };

    // Other countries: letters, digits, spaces and hyphens, with at least two digits or letters.
    private static readonly Regex OtherPostalFormat = new(@"^[A-Za-z0-9][A-Za-z0-9 \-]{1,9}$");

    /// <summary>The country's regions, or none where the region is free text.</summary>
    public static IReadOnlyList<RegionOption> RegionsFor(string? country) =>
        country is not null && Regions.TryGetValue(country.Trim(), out var list) ? list : Array.Empty<RegionOption>();

    public static bool HasRegionList(string? country) => RegionsFor(country).Count > 0;

    /// <summary>True when the value is one of the country's regions, by code or name in any case.</summary>
    public static bool IsListedRegion(string? country, string? value) => Find(country, value) is not null;

    /// <summary>A listed region's code, from its code or name in any case; other text trimmed.</summary>
    public static string NormalizeRegion(string? country, string? value) =>
        Find(country, value)?.Code ?? (value ?? string.Empty).Trim();

    /// <summary>Checks the postal code against the country's format, such as a 5-digit ZIP.</summary>
    public static bool IsValidPostalCode(string? country, string? postalCode)
    {
        var code = (postalCode ?? string.Empty).Trim();
        var format = country is not null && PostalFormats.TryGetValue(country.Trim(), out var known) ? known : OtherPostalFormat;
        return format.IsMatch(code);
    }

    private static RegionOption? Find(string? country, string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return RegionsFor(country).FirstOrDefault(region =>
            region.Code.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
            || region.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
    }

    private static RegionOption[] Parse(string list) =>
        list.Split('|').Select(entry => entry.Split(' ', 2)).Select(parts => new RegionOption(parts[0], parts[1])).ToArray();
}
