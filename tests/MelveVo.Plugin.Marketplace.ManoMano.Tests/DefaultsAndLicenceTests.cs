/*
 * Checks the platform table and product links of ManoManoDefaults. Also checks that the licence
 * check of the licensed jobs returns the same refusal text as the plugin's own licence message.
 */
using Nop.Plugin.Misc.JalmeZa.Core.Services;
using Xunit;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// The platforms and product links of the defaults
/// </summary>
public class DefaultsTests
{
    /// <summary>
    /// Codes are matched after trimming and regardless of case. "UK" and null find no platform.
    /// </summary>
    [Theory]
    [InlineData("FR", "FR/EUR/fr_FR/fr-FR/maison-et-travaux.manomano.fr")]
    [InlineData(" be ", "BE/EUR/fr_BE/fr-BE/maison-et-travaux.manomano.be")]
    [InlineData("UK", null)]
    [InlineData(null, null)]
    public void PlatformIsFoundByItsCode(string code, string expected)
    {
        var platform = ManoManoDefaults.GetPlatform(code);

        Assert.Equal(expected, platform is null ? null : $"{platform.Code}/{platform.CurrencyCode}/{platform.Locale}/{platform.Culture}/{platform.Domain}");
    }

    /// <summary>
    /// Relative links, with or without a leading slash or surrounding spaces, are joined to the
    /// platform domain, and absolute links pass unchanged. An unknown platform or a blank link
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData("FR", "/p/perceuse-81234567", "https://maison-et-travaux.manomano.fr/p/perceuse-81234567")]
    [InlineData("it", " p/trapano-5 ", "https://fai-da-te.manomano.it/p/trapano-5")]
    [InlineData("FR", "https://www.manomano.fr/p/x-1", "https://www.manomano.fr/p/x-1")]
    [InlineData("UK", "/p/drill-1", null)]
    [InlineData("FR", " ", null)]
    public void ProductUrlIsTheLinkOnThePlatformDomain(string platformCode, string link, string expected)
    {
        Assert.Equal(expected, ManoManoDefaults.GetProductUrl(platformCode, link));
    }
}

/// <summary>
/// The licence check in front of the licensed jobs
/// </summary>
public class LicenceTests : PluginTest
{
    [Fact]
    public async Task LicenceCheckReturnsTheRefusalOfTheLicenceComponent()
    {
        var refusal = await Host.Get<TestDataPlugin>().GetMessageAboutLicenceAsync();

        Assert.Equal(refusal, await BehindLicenceAsync<string>("CheckLicenseAsync"));
    }
}
