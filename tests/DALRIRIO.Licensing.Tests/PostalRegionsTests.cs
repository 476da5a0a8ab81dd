/*
 * Checks the region lists, region normalizing and postal-code formats, including input in mixed
 * case and with extra spaces.
 */
namespace DALRIRIO.Licensing.Tests;

/// <summary>The rules that the license window's address form rests on.</summary>
public class PostalRegionsTests
{
    [Fact]
    public void ListedCountriesOfferRegionsAndOthersTakeFreeText()
    {
        // The count of 51 is the 50 states plus the District of Columbia.
        Assert.Equal(51, PostalRegions.RegionsFor("United States").Count);
        Assert.True(PostalRegions.HasRegionList("canada"));
        // Country names match without regard to case and after trimming.
        Assert.True(PostalRegions.HasRegionList(" Australia "));
        Assert.False(PostalRegions.HasRegionList("Germany"));
        Assert.Empty(PostalRegions.RegionsFor("Germany"));
        Assert.All(new[] { "United States", "Canada", "Australia" }, country => Assert.Contains(country, PostalRegions.Countries));
    }

    [Fact]
    public void RegionsNormalizeToTheirCodeFromCodeOrNameInAnyCase()
    {
        Assert.Equal("CA", PostalRegions.NormalizeRegion("United States", " california "));
        Assert.Equal("CA", PostalRegions.NormalizeRegion("United States", "ca"));
        Assert.Equal("ON", PostalRegions.NormalizeRegion("Canada", "Ontario"));
        Assert.Equal("NSW", PostalRegions.NormalizeRegion("Australia", "new south wales"));
        Assert.True(PostalRegions.IsListedRegion("United States", "new york"));
        Assert.False(PostalRegions.IsListedRegion("United States", "Ontario"));
        // A region of another country is not matched and comes back as trimmed free text.
        Assert.Equal("Ontario", PostalRegions.NormalizeRegion("United States", " Ontario "));
        Assert.Equal("Bavaria", PostalRegions.NormalizeRegion("Germany", " Bavaria "));
        Assert.False(PostalRegions.IsListedRegion("Germany", "Bavaria"));
    }

    /// <summary>
    /// Only the five-digit ZIP passes for the United States, and the Canadian pattern takes lower
    /// case with no space. The United Kingdom has no format of its own and uses the general one,
    /// which an empty code fails.
    /// </summary>
    [Theory]
    [InlineData("United States", "12345", true)]
    [InlineData("United States", "12345-6789", false)]
    [InlineData("Canada", "k1a0b6", true)]
    [InlineData("Canada", "12345", false)]
    [InlineData("Australia", "2000", true)]
    [InlineData("United Kingdom", "SW1A 1AA", true)]
    [InlineData("Germany", "", false)]
    public void PostalCodesFollowTheCountrysFormat(string country, string code, bool valid)
    {
        Assert.Equal(valid, PostalRegions.IsValidPostalCode(country, code));
    }
}
