/*
 * Tests how ManoManoOfferBuilder turns a store product, and optionally one of its attribute
 * combinations, into offer values: reference, price, retail price, stock, weight, EAN and data
 * hash. ManoManoOfferBuilderTests runs on the seeded store through PluginTest's Host and changes
 * the seeded account, product, combination or attribute value in place before each call.
 * ManoManoOfferBuilderRuleTests calls the static helpers directly. The expected numbers come from
 * the seed: product 1 at 19.90 with 25 in stock, product 2 at 89, and product 3 at 10, whose
 * combination 1 adds a 2.50 size and holds 7.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Directory;
using Xunit;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// The offer builder's rules on the seeded store: reference, price, retail price, stock, weight
/// </summary>
public class ManoManoOfferBuilderTests : PluginTest
{
    private ManoManoOfferBuilder Builder => Host.Get<ManoManoOfferBuilder>();

    private Task<Product> ProductAsync(int id) => Host.Get<IRepository<Product>>().GetByIdAsync(id);

    /// <summary>
    /// Combination 1 belongs to product 3, the seeded SKU-COMBO with its own GTIN.
    /// </summary>
    private Task<ProductAttributeCombination> CombinationAsync() => Host.Get<IRepository<ProductAttributeCombination>>().GetByIdAsync(1);

    /// <summary>
    /// The prefix is trimmed, so " MM- " gives MM-. A combination's own SKU or GTIN replaces the
    /// product's, and ProductKey.Id joins the product and combination ids as MM-3-1. Product 4 has
    /// no GTIN, so it gives an empty reference even with a prefix.
    /// </summary>
    [Theory]
    [InlineData(ProductKey.Sku, "", 1, false, "SKU-1")]
    [InlineData(ProductKey.Sku, " MM- ", 1, false, "MM-SKU-1")]
    [InlineData(ProductKey.Sku, "MM-", 3, true, "MM-SKU-COMBO")]
    [InlineData(ProductKey.Gtin, "", 3, true, "4012345678901")]
    [InlineData(ProductKey.Id, "MM-", 2, false, "MM-2")]
    [InlineData(ProductKey.Id, "MM-", 3, true, "MM-3-1")]
    [InlineData(ProductKey.Gtin, "MM-", 4, false, "")]
    public async Task ReferenceIsThePrefixAndTheKeyOfTheProductOrCombination(ProductKey productKey, string prefix, int productId, bool withCombination, string expected)
    {
        var account = await GetAccountAsync();
        (account.ProductKey, account.ReferencePrefix) = (productKey, prefix);

        Assert.Equal(expected, Builder.GetReference(account, await ProductAsync(productId), withCombination ? await CombinationAsync() : null));
    }

    /// <summary>
    /// 19.90 with a 10% markup is 21.89. Product 3 adds the fixed 2.50 to 10 for 12.5, while the
    /// percent flag reads the same value as 2.5%, giving 10.25. An overridden combination price of
    /// 15 wins. GBP converts 19.90 to 16.92 at the seeded rate. A zero price fails the 0.01
    /// minimum, and the USD case expects the EUR currency error.
    /// </summary>
    [Theory]
    [InlineData(1, "", 0, "EUR", "19.90")]
    [InlineData(3, "fixed", 0, "EUR", "12.5")]
    [InlineData(3, "percent", 0, "EUR", "10.25")]
    [InlineData(3, "override", 0, "EUR", "15")]
    [InlineData(1, "", 10, "EUR", "21.89")]
    [InlineData(1, "", 0, "GBP", "16.92")]
    [InlineData(1, "free", 0, "EUR", "The normalized price 0 EUR is below the minimum 0.01 EUR")]
    [InlineData(1, "", 0, "USD", "The EUR currency is not enabled or its rate is unavailable")]
    public async Task PriceAddsTheCombinationAdjustmentMarkupAndCurrency(int productId, string adjustment, int markup, string currencyCode, string expected)
    {
        var account = await GetAccountAsync();
        account.PriceMarkupPercent = markup;
        var product = await ProductAsync(productId);
        var combination = productId == 3 ? await CombinationAsync() : null;
        var size = await Host.Get<IRepository<ProductAttributeValue>>().GetByIdAsync(1);
        // The flag is set in every case, so only the percent case reads the size adjustment as a
        // percentage.
        size.PriceAdjustmentUsePercentage = adjustment == "percent";
        if (adjustment == "override")
            combination.OverriddenPrice = 15M;
        if (adjustment == "free")
            product.Price = 0M;

        var (price, error) = await Builder.GetPriceAsync(account, await Host.Get<ICurrencyService>().GetCurrencyByCodeAsync(currencyCode), product, combination);

        // One string holds either the price or the error, whichever the builder returned.
        // InvariantCulture keeps the dot as decimal separator, so 12.50 prints as "12.5".
        Assert.Equal(expected, price?.ToString(CultureInfo.InvariantCulture) ?? error);
    }

    /// <summary>
    /// Product 2 costs 89. An old price of 99, above it, is sent. An old price of 80, below it, or
    /// 0 is not. With a 10% markup, the retail price is 99 × 1.1 = 108.9. SendRetailPrice off gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData(true, 99, 0, "99")]
    [InlineData(false, 99, 0, null)]
    [InlineData(true, 80, 0, null)]
    [InlineData(true, 0, 0, null)]
    [InlineData(true, 99, 10, "108.9")]
    public async Task RetailPriceIsTheOldPriceWhenAboveThePrice(bool sendRetailPrice, int oldPrice, int markup, string expected)
    {
        var account = await GetAccountAsync();
        (account.SendRetailPrice, account.PriceMarkupPercent) = (sendRetailPrice, markup);
        var saw = await ProductAsync(2);
        saw.OldPrice = oldPrice;
        var euro = await Host.Get<ICurrencyService>().GetCurrencyByCodeAsync("EUR");
        // The retail price is computed from the marked-up price, so the markup applies to both
        // sides of the comparison.
        var (price, _) = await Builder.GetPriceAsync(account, euro, saw, null);

        var retailPrice = await Builder.GetRetailPriceAsync(account, euro, saw, price);

        Assert.Equal(expected is null ? null : decimal.Parse(expected, CultureInfo.InvariantCulture), retailPrice);
    }

    /// <summary>
    /// Product 1 holds 25. A reserve of 5 gives 20, and a cap of 8 then limits it to 8. A reserve
    /// of 30 floors at 0, and an unpublished product gives 0. Without stock management, a reserve
    /// of 2 gives 8. Combination 1 gives its own 7.
    /// </summary>
    [Theory]
    [InlineData(1, false, ManageInventoryMethod.ManageStock, 0, 0, true, 25)]
    [InlineData(1, false, ManageInventoryMethod.ManageStock, 5, 0, true, 20)]
    [InlineData(1, false, ManageInventoryMethod.ManageStock, 5, 8, true, 8)]
    [InlineData(1, false, ManageInventoryMethod.ManageStock, 30, 0, true, 0)]
    [InlineData(1, false, ManageInventoryMethod.ManageStock, 0, 0, false, 0)]
    [InlineData(1, false, ManageInventoryMethod.DontManageStock, 2, 0, true, 8)]
    [InlineData(3, true, ManageInventoryMethod.ManageStockByAttributes, 0, 0, true, 7)]
    [InlineData(3, false, ManageInventoryMethod.ManageStockByAttributes, 0, 0, true, 0)] //a combination row whose combination is gone
    public async Task StockFollowsTheInventoryMethodReserveAndCap(int productId, bool withCombination, ManageInventoryMethod method, int reserve, int cap, bool published, int expected)
    {
        var account = await GetAccountAsync();
        (account.StockReserve, account.MaxStock) = (reserve, cap);
        var product = await ProductAsync(productId);
        (product.ManageInventoryMethod, product.Published) = (method, published);

        // isCombinationRow marks a row made for a combination, so passing no combination then
        // stands for one that no longer exists, and the stock is 0.
        var stock = await Builder.GetStockAsync(account, product, withCombination ? await CombinationAsync() : null, isCombinationRow: productId == 3);

        Assert.Equal(expected, stock);
    }

    /// <summary>
    /// A zero product weight falls back to the account default, and a zero default ends at 1.
    /// </summary>
    [Theory]
    [InlineData(1.5, 1, 1.5)]
    [InlineData(0, 2.5, 2.5)]
    [InlineData(0, 0, 1)]
    public async Task WeightIsTheProductWeightElseTheAccountDefault(decimal weight, decimal defaultWeight, decimal expected)
    {
        var account = await GetAccountAsync();
        account.DefaultWeight = defaultWeight;
        var product = await ProductAsync(1);
        product.Weight = weight;

        Assert.Equal(expected, await Builder.GetWeightAsync(account, product));
    }
}

/// <summary>
/// The offer builder's rules that need no store: EAN normalisation and the data hash
/// </summary>
public class ManoManoOfferBuilderRuleTests
{
    /// <summary>
    /// Spaces and hyphens are removed. GTIN-8 and GTIN-12 are padded with leading zeros to 13
    /// digits, and GTIN-14 is kept. Nine digits, letters, blank or null give null.
    /// </summary>
    [Theory]
    [InlineData("4006381333931", "4006381333931")]
    [InlineData(" 400-6381 333931 ", "4006381333931")]
    [InlineData("12345670", "0000012345670")]
    [InlineData("012345678905", "0012345678905")]
    [InlineData("14006381333938", "14006381333938")]
    [InlineData("123456789", null)]
    [InlineData("40063813339AB", null)]
    [InlineData(" ", null)]
    [InlineData(null, null)]
    public void EanIsNormalisedToGtin13Or14(string gtin, string expected)
    {
        var ean = ManoManoOfferBuilder.NormalizeEan(gtin);

        Assert.Equal(expected, ean);
        //the catalogue may answer the EAN with leading zeros
        Assert.Equal(ean is not null, ManoManoOfferBuilder.IsSameIdentifier("0" + ean, ean));
    }

    [Fact]
    public void DataHashChangesWithTheSentDataButNotWithPriceOrStock()
    {
        // Only the fields that this test varies or keeps fixed are set on the account, offer and
        // product.
        var account = new ManoManoAccount { Platform = "FR", CarrierGridName = "Standard", ShippingTimeMin = 1, ShippingTimeMax = 3 };
        var offer = new ManoManoOffer { Ean = "4006381333931", Reference = "SKU-1", LastPrice = 19.90M, LastStock = 25 };
        var product = new Product { Price = 19.90M, StockQuantity = 25, OrderMinimumQuantity = 1 };
        var hash = ManoManoOfferBuilder.ComputeDataHash(account, offer, product, 1.5M);

        (offer.LastPrice, offer.LastStock, product.Price, product.StockQuantity) = (25M, 3, 25M, 3);
        Assert.Equal(hash, ManoManoOfferBuilder.ComputeDataHash(account, offer, product, 1.5M));

        // Each later step changes one input and restores it before the next, so only that input
        // differs: weight, order minimum, eco-participation, then reference.
        Assert.NotEqual(hash, ManoManoOfferBuilder.ComputeDataHash(account, offer, product, 2M));
        product.OrderMinimumQuantity = 2;
        Assert.NotEqual(hash, ManoManoOfferBuilder.ComputeDataHash(account, offer, product, 1.5M));
        product.OrderMinimumQuantity = 1;
        account.EcoParticipation = 0.5M;
        Assert.NotEqual(hash, ManoManoOfferBuilder.ComputeDataHash(account, offer, product, 1.5M));
        account.EcoParticipation = 0M;
        offer.Reference = "MM-SKU-1";
        Assert.NotEqual(hash, ManoManoOfferBuilder.ComputeDataHash(account, offer, product, 1.5M));
    }
}
