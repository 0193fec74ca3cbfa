/*
 * Tests ManoManoManager's offer jobs against the stub marketplace API from PluginTest. Each job is
 * first called through its public entry, which must stop with a single licence error and leave the
 * stub untouched. Its inner steps are then called by name through BehindLicenceAsync, after the
 * licence check. Results are read both from the offer rows in the repository and from the stub's
 * offers. Helpers queue and upload products, add a row the stub does not know and make the seeded
 * combination publishable; they read or change the stub's lists under Api.Sync.
 */
using System.Reflection;
using ManoManoApi;
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Xunit;
using static MelveVo.Plugin.Marketplace.ManoMano.Domain.ManoManoOfferStatus;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// The offer jobs: each from its start (the licence refusal), then from just behind the licence check against the API replacement
/// </summary>
public class OfferJobTests : PluginTest
{
    /// <summary>
    /// Rows are ordered by id, so sequence assertions follow the order in which the rows were
    /// inserted.
    /// </summary>
    private IList<ManoManoOffer> Offers => Host.Get<IRepository<ManoManoOffer>>().Table.OrderBy(offer => offer.Id).ToList();

    private ManoManoOffer Offer(string reference) => Offers.Single(offer => offer.Reference == reference);

    /// <summary>
    /// Returns null when the stub holds no offer for the SKU, which tests use to show that nothing
    /// was sent.
    /// </summary>
    private StubOffer ApiOffer(string sku)
    {
        lock (Api.Sync)
            return Api.Offers.SingleOrDefault(offer => offer.Sku == sku);
    }

    private Task<Product> ProductAsync(int id) => Host.Get<IRepository<Product>>().GetByIdAsync(id);

    /// <summary>
    /// A refused run must carry exactly one error, and it must mention the licence.
    /// </summary>
    private static void Refused(ManoManoRunResult result) => Assert.Contains("licence", Assert.Single(result.Errors));

    /// <summary>The seeded combination's EAN cannot be published; made publishable where a job needs the combination online</summary>
    private void PublishCombination()
    {
        lock (Api.Sync)
            Api.PlatformProducts.Single(product => product.Ean == "4012345678901").IsPublishable = true;
    }

    /// <summary>An offer row of a seller SKU that ManoMano does not know</summary>
    private async Task<ManoManoOffer> AddUnknownOfferAsync(DateTime submittedOnUtc)
    {
        // The row points at product 2 with an EAN and SKU the stub has no entry for. It is already
        // Online, with a submit time chosen by the caller, so that the refresh and price and stock
        // jobs meet a SKU the API does not find.
        var offer = new ManoManoOffer { AccountId = 1, ProductId = 2, Ean = "0000000000017", Reference = "SKU-UNKNOWN", Status = Online, SubmittedOnUtc = submittedOnUtc, LastPrice = 89M, LastStock = 5 };
        await Host.Get<ManoManoOfferService>().InsertOfferAsync(offer);
        return offer;
    }

    /// <summary>Queues the products and uploads the queued rows from just behind the licence check</summary>
    private async Task UploadAsync(params int[] productIds)
    {
        await Manager.EnqueueProductsAsync(1, productIds);
        // Only Pending rows are passed on, so rows left in other states by earlier steps are not
        // uploaded again.
        await BehindLicenceAsync<bool>("ApplyCatalogSearchAsync", await GetAccountAsync(), Offers.Where(offer => offer.Status == Pending).ToList(), new ManoManoRunResult(), true);
    }

    [Fact]
    public async Task QueueProductsAddsARowPerProductAndCombinationAndRequeuesAFailedOne()
    {
        // Four products give three rows: product 3 is queued through its combination, and product
        // 4 has no EAN, so it is reported and not counted.
        var (queued, errors) = await Manager.EnqueueProductsAsync(1, [1, 2, 3, 4]);

        Assert.Equal(3, queued);
        Assert.Equal("Work gloves (4): EAN is empty.", Assert.Single(errors));
        // Each row reads product/combination/EAN/reference, with combination 0 for a plain
        // product.
        Assert.Equal(["1/0/4006381333931/SKU-1", "2/0/5901234123457/SKU-2", "3/1/4012345678901/SKU-COMBO"],
            Offers.Select(offer => $"{offer.ProductId}/{offer.CombinationId}/{offer.Ean}/{offer.Reference}"));
        Assert.All(Offers, offer => Assert.Equal(Pending, offer.Status));

        var failed = Offer("SKU-1");
        (failed.Status, failed.Attempts, failed.LastError) = (Error, 3, "Catalog EAN search failed");
        // Queuing an errored row again resets it to Pending with no attempts and no error, instead
        // of adding a second row.
        await Manager.EnqueueProductsAsync(1, [1]);

        Assert.Equal((Pending, 0, null), (failed.Status, failed.Attempts, failed.LastError));
        Assert.Equal(3, Offers.Count);
    }

    [Fact]
    public async Task UploadOffersSelectsProductsSearchesTheCatalogPutsOffersAndRefreshesThem()
    {
        var account = await GetAccountAsync();
        account.OfferMode = OfferMode.Automatic;
        // Automatic mode lets EnqueueAutomaticAsync select the account's products. The public job
        // is refused first and leaves no rows.
        Refused(await Manager.UploadOffersAsync());
        Assert.Empty(Offers);

        await BehindLicenceAsync<object>("EnqueueAutomaticAsync", account);
        var queued = await Host.Get<ManoManoOfferService>().GetOffersToUploadAsync(1, DateTime.UtcNow, 500);
        var result = new ManoManoRunResult();
        // Of the three uploads, SKU-1 and SKU-2 go online and SKU-COMBO fails because its EAN is
        // not publishable. The call returns false here.
        Assert.False(await BehindLicenceAsync<bool>("ApplyCatalogSearchAsync", account, queued, result, true));
        // The offer-info refresh then fills the Mmid, ManoMano status and link on the rows.
        await Manager.RunOfferInfoAsync(account, Offers, new ManoManoRunResult());

        Assert.Equal((3, 2, 1), (result.Processed, result.Succeeded, result.Failed));
        Assert.Equal((19.90M, 25, true), (ApiOffer("SKU-1").Price, ApiOffer("SKU-1").Stock, ApiOffer("SKU-1").IsOnline));
        Assert.Equal((89M, 5), (ApiOffer("SKU-2").Price, ApiOffer("SKU-2").Stock));
        Assert.Null(ApiOffer("SKU-COMBO"));
        var drill = Offer("SKU-1");
        Assert.Equal((Online, 19.90M, 25, 81234567L, "COMPLETED"), (drill.Status, drill.LastPrice, drill.LastStock, drill.Mmid, drill.ManoManoStatus));
        Assert.Equal(ApiOffer("SKU-1").IdMeLink, drill.IdMeLink);
        Assert.Equal(Error, Offer("SKU-COMBO").Status);
        Assert.Contains("cannot be published on platform FR", Offer("SKU-COMBO").LastError);
        //the product without EAN is kept out of the next selections by a skipped row
        var gloves = Offers.Single(offer => offer.ProductId == 4);
        Assert.Equal(Skipped, gloves.Status);
        Assert.Contains("EAN is empty", gloves.LastError);
    }

    [Fact]
    public async Task UploadOffersNowTakesTheRowsBackAndPutsThemWithTheCombinationPrice()
    {
        PublishCombination();
        await Manager.EnqueueProductsAsync(1, [1, 3]);
        // The refused upload-now call still leaves every row Pending, the abandoned one included,
        // and sends nothing.
        Offer("SKU-1").Status = Abandoned;

        Refused(await Manager.UploadOffersNowAsync(Offers.Select(offer => offer.Id).ToList()));
        Assert.All(Offers, offer => Assert.Equal(Pending, offer.Status));
        Assert.Null(ApiOffer("SKU-1"));

        var result = new ManoManoRunResult();
        // GroupByAccountAsync splits the chosen rows into (account, offers) pairs, and each group
        // is uploaded on its own.
        foreach (var (account, offers) in await BehindLicenceAsync<IList<(ManoManoAccount, IList<ManoManoOffer>)>>("GroupByAccountAsync", Offers))
            await BehindLicenceAsync<bool>("ApplyCatalogSearchAsync", account, offers, result, true);

        Assert.Equal(2, result.Succeeded);
        //10 and the 2.50 of the size, the stock of the combination
        var combination = ApiOffer("SKU-COMBO");
        Assert.Equal(("4012345678901", 12.5M, 7, 1.5M), (combination.Ean, combination.Price, combination.Stock, (decimal)combination.Shipping["display_weight"]));
        Assert.Equal((Online, 12.5M, 7), (Offer("SKU-COMBO").Status, Offer("SKU-COMBO").LastPrice, Offer("SKU-COMBO").LastStock));
        Assert.Equal((Online, 19.90M), (Offer("SKU-1").Status, ApiOffer("SKU-1").Price));
    }

    [Fact]
    public async Task UploadProductNowRequeuesTheProductAndPutsItsChange()
    {
        // SKU-1 is first put online at 19.90, then its product price is raised to 21.
        await UploadAsync(1);
        (await ProductAsync(1)).Price = 21M;

        // The refused call requeues the row as Pending but leaves the stub at the old price.
        // Product 4 reports its EAN error instead of the licence error.
        Refused(await Manager.UploadProductNowAsync(1, 1));
        Assert.Equal((Pending, 19.90M), (Offer("SKU-1").Status, ApiOffer("SKU-1").Price));
        Assert.Equal(["Work gloves (4): EAN is empty."], (await Manager.UploadProductNowAsync(1, 4)).Errors);

        await BehindLicenceAsync<bool>("ApplyCatalogSearchAsync", await GetAccountAsync(), Offers.ToList(), new ManoManoRunResult(), true);

        Assert.Equal((Online, 21M), (Offer("SKU-1").Status, Offer("SKU-1").LastPrice));
        Assert.Equal(21M, ApiOffer("SKU-1").Price);
        // The change must be logged as an alteration of SKU-1.
        Assert.Contains(Host.Get<IRepository<ManoManoLog>>().Table, log => log.Message.Contains("SKU-1 processed. Alteration"));
    }

    [Fact]
    public async Task RefreshOffersNowReadsOnlineOfflineAndMissingOffers()
    {
        (await ProductAsync(2)).StockQuantity = 0;
        // Product 2 has no stock, so the stub reports SKU-2 as not visible, out of stock.
        await UploadAsync(1, 2);
        // The unknown row was submitted two days ago.
        var unknown = await AddUnknownOfferAsync(DateTime.UtcNow.AddDays(-2));

        Refused(await Manager.RefreshOffersNowAsync(Offers.Select(offer => offer.Id).ToList()));
        Assert.All(Offers, offer => Assert.Null(offer.ManoManoStatus));

        var result = new ManoManoRunResult();
        // RunOfferInfoAsync returns false here. Of three rows, two succeed and the unknown one is
        // skipped with a not-found-yet message rather than failed.
        Assert.False(await Manager.RunOfferInfoAsync(await GetAccountAsync(), Offers, result));

        Assert.Equal((3, 2, 1), (result.Processed, result.Succeeded, result.Skipped));
        Assert.Equal((Online, "COMPLETED", 81234567L), (Offer("SKU-1").Status, Offer("SKU-1").ManoManoStatus, Offer("SKU-1").IdMe));
        Assert.Equal((Offline, "Offer is not visible on ManoMano: out_of_stock"), (Offer("SKU-2").Status, Offer("SKU-2").LastError));
        Assert.Equal("Offer is not found on the platform yet", unknown.LastError);
    }

    [Fact]
    public async Task RemoveOffersSetsTheStockToZeroOnManoMano()
    {
        await UploadAsync(1);

        Refused(await Manager.RemoveOffersAsync([Offer("SKU-1").Id]));
        Assert.Equal((Online, 25), (Offer("SKU-1").Status, ApiOffer("SKU-1").Stock));

        // One known SKU set to zero stock and one SKU the stub does not know, so that per-SKU
        // errors show apart from a request error.
        var updates = new List<OfferUpdateItem> { new() { Sku = "SKU-1", Stock = new() { Quantity = 0 } }, new() { Sku = "SKU-UNKNOWN", Stock = new() { Quantity = 0 } } };
        var outcome = await BehindLicenceAsync<object>("SendOfferUpdatesAsync", await GetAccountAsync(), updates);

        // Error and SkuErrors are read by reflection. There must be no request error and exactly
        // one SKU error, for the unknown SKU.
        Assert.Null(outcome.GetType().GetProperty("Error").GetValue(outcome));
        var skuError = Assert.Single((IDictionary<string, string>)outcome.GetType().GetProperty("SkuErrors").GetValue(outcome));
        Assert.Equal("SKU-UNKNOWN", skuError.Key);
        Assert.StartsWith("[offer_not_found]", skuError.Value);
        // Zero stock also takes the stub offer offline.
        Assert.Equal((0, false), (ApiOffer("SKU-1").Stock, ApiOffer("SKU-1").IsOnline));
    }

    [Fact]
    public async Task PriceStockSyncPatchesTheChangesAndResumesWhereTheLastRunStopped()
    {
        PublishCombination();
        await UploadAsync(1, 2, 3);
        var account = await GetAccountAsync();
        var drill = await ProductAsync(1);
        drill.Price = 25M;
        (await Host.Get<IRepository<ProductAttributeCombination>>().GetByIdAsync(1)).StockQuantity = 2;

        Refused(await Manager.SyncPriceStockAsync());
        Assert.Equal(19.90M, ApiOffer("SKU-1").Price);

        var first = new ManoManoRunResult();
        // The last argument is 1 in the first run and 1000 in the second. The first run sends only
        // SKU-1 at 25, and the second resumes after it and sends the combination with stock 2.
        await Manager.RunPriceStockAsync(account, null, first, false, 1);
        // This price is set between the runs. The second run does not send it, as the comment
        // below explains.
        drill.Price = 30M;
        var second = new ManoManoRunResult();
        await Manager.RunPriceStockAsync(account, null, second, false, 1000);

        Assert.Equal((1, 1), (first.Succeeded, second.Succeeded));
        //the second run went on behind SKU-1, so its newer price waits for the next run
        Assert.Equal((25M, 25), (ApiOffer("SKU-1").Price, ApiOffer("SKU-1").Stock));
        Assert.Equal((12.5M, 2), (ApiOffer("SKU-COMBO").Price, ApiOffer("SKU-COMBO").Stock));
        // SKU-2 had no change, so both runs leave it at its uploaded values.
        Assert.Equal((89M, 5), (ApiOffer("SKU-2").Price, ApiOffer("SKU-2").Stock));
        Assert.Equal((25M, 2), (Offer("SKU-1").LastPrice, Offer("SKU-COMBO").LastStock));
    }

    [Fact]
    public async Task PriceStockNowSendsTheChosenOffersAndKeepsTheRejectionOfAnUnknownSku()
    {
        await UploadAsync(1);
        var unknown = await AddUnknownOfferAsync(DateTime.UtcNow);
        (await ProductAsync(1)).StockQuantity = 20;

        Refused(await Manager.SyncPriceStockNowAsync(Offers.Select(offer => offer.Id).ToList()));
        Assert.Equal(25, ApiOffer("SKU-1").Stock);

        var result = new ManoManoRunResult();
        // Both given rows are sent: SKU-1 with its new stock of 20 succeeds, and the unknown SKU
        // fails.
        await Manager.RunPriceStockAsync(await GetAccountAsync(), Offers, result, true, 2);

        Assert.Equal((2, 1, 1), (result.Processed, result.Succeeded, result.Failed));
        Assert.Equal((19.90M, 20), (ApiOffer("SKU-1").Price, ApiOffer("SKU-1").Stock));
        Assert.Equal((19.90M, 20, null), (Offer("SKU-1").LastPrice, Offer("SKU-1").LastStock, Offer("SKU-1").LastError));
        Assert.StartsWith("MANO&MANO update rejected: [offer_not_found]", unknown.LastError);
        // The rejected row keeps no last price or stock.
        Assert.Equal((null, null), (unknown.LastPrice, unknown.LastStock));
    }

    [Fact]
    public async Task OfferLinkRefusesAndMatchesSellerSkusToProducts()
    {
        var account = await GetAccountAsync();
        // ExecuteOfferSyncAsync reports the licence refusal in its Error and adds no rows.
        Assert.Contains("licence", (await Manager.ExecuteOfferSyncAsync(1)).Error);
        Assert.Empty(Offers);

        // The seller SKUs looked up below carry the MM- prefix set here.
        account.ReferencePrefix = "MM-";
        async Task<string> FindAsync(string sellerSku)
        {
            var (product, combination) = await BehindLicenceAsync<(Product, ProductAttributeCombination)>("FindProductBySellerSkuAsync", account, sellerSku);
            return $"{product?.Id}/{combination?.Id}";
        }

        Assert.Equal("1/", await FindAsync("MM-SKU-1"));
        Assert.Equal("3/1", await FindAsync("MM-SKU-COMBO"));
        //a combination without a key of its own is referenced by the product key and the combination id
        Assert.Equal("3/1", await FindAsync("MM-SKU-3-1"));
        // Product 4 has no combination 1, and the unprefixed unknown SKU matches nothing.
        Assert.Equal("/", await FindAsync("MM-SKU-4-1"));
        Assert.Equal("/", await FindAsync("SKU-UNKNOWN"));
    }

    [Theory]
    [InlineData("COMPLETED", true, Online, null)]
    [InlineData("COMPLETED", false, Offline, "Offer is not listed on the platform")]
    [InlineData("ERROR", true, Rejected, "Unknown EAN")]
    public void LinkedOfferRowTakesTheStateOfTheManoManoOffer(string status, bool online, ManoManoOfferStatus expected, string error)
    {
        // The row starts Pending with a data hash, attempts and a retry time, and the link must
        // clear all of them.
        var offer = new ManoManoOffer { Status = Pending, DataHash = "sent", Attempts = 2, NextAttemptOnUtc = DateTime.UtcNow };
        var info = new OfferInfo { Sku = "SKU-1", Status = status, Price = 19.9M, Stock = 3, IdMe = 5, IdMeLink = " /p/drill-5 ", Errors = ["Unknown EAN"] };

        // LinkOfferRow is non-public and static, so it is invoked by reflection with the row, the
        // offer info and the online flag.
        typeof(ManoManoManager).GetMethod("LinkOfferRow", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, [offer, info, online]);

        // COMPLETED and online makes the row Online with no error. COMPLETED but not online makes
        // it Offline with a not-listed message. ERROR makes it Rejected with the API's error text.
        Assert.Equal((expected, error, online, status), (offer.Status, offer.LastError, offer.IsOnline, offer.ManoManoStatus));
        // Price, stock and id are copied from the info, and the link is trimmed.
        Assert.Equal((19.9M, 3, 5L, "/p/drill-5"), (offer.LastPrice, offer.LastStock, offer.IdMe, offer.IdMeLink));
        Assert.Equal((null, 0, null), (offer.DataHash, offer.Attempts, offer.NextAttemptOnUtc));
        Assert.NotNull(offer.SubmittedOnUtc);
    }

    [Theory]
    [InlineData(ProductKey.Sku, "SKU-1", "1/")]
    [InlineData(ProductKey.Sku, " SKU-COMBO ", "3/1")]
    [InlineData(ProductKey.Id, "2", "2/")]
    [InlineData(ProductKey.Gtin, "4006381333931", "1/")]
    [InlineData(ProductKey.Gtin, "4012345678901", "3/1")]
    [InlineData(ProductKey.ManufacturerPartNumber, "BOSCH-18", "4/")]
    [InlineData(ProductKey.Sku, "SKU-UNKNOWN", "/")]
    [InlineData(ProductKey.Sku, "SKU-2", "/")]
    [InlineData(ProductKey.Id, "2x", "/")]
    public async Task FindProductByKeyReadsTheProductOrItsCombination(ProductKey productKey, string key, string expected)
    {
        (await ProductAsync(4)).ManufacturerPartNumber = "BOSCH-18";
        (await ProductAsync(2)).Deleted = key == "SKU-2"; //a deleted product is not found

        // The SKU is trimmed before matching, and Id must parse as a number, so "2x" fails. GTIN
        // matches the combination's own code (3/1), and the part number finds product 4. A deleted
        // product or an unknown key gives neither product nor combination.
        var (product, combination) = await Manager.GetProductAndCombinationByKeyAsync(key, productKey);

        Assert.Equal(expected, $"{product?.Id}/{combination?.Id}");
    }
}
