using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Represents the ManoMano offer manager
/// </summary>
public partial class ManoManoManager
{
    #region Private methods

    /// <summary>
    /// Marks a live offer that the platform does not list yet as pending, so the status is checked again
    /// </summary>
    protected virtual async Task MarkOfferNotFoundYetAsync(ManoManoAccount account, ManoManoOffer offer, string details)
    {
        offer.LastStatusCheckUtc = DateTime.UtcNow;

        //a freshly submitted offer may simply have not got on the platform yet - check later without an error
        if (offer.SubmittedOnUtc is not null && offer.SubmittedOnUtc < DateTime.UtcNow.Add(-ManoManoDefaults.StatusRefreshInterval) && 
            offer.LastError != "Offer is not found on the platform yet")
        {
            offer.LastError = "Offer is not found on the platform yet";
            await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Warning,
                $"Offer {GetOfferText(offer)} is not found on the platform",
                details, 0, offer.ProductId, offer.Reference);
        }

        await _offerService.UpdateOfferAsync(offer);
    }

    /// <summary>
    /// Groups the rows by the owner account - rows of an account that is not active any more are not dispatched
    /// </summary>
    protected virtual async Task<IList<(ManoManoAccount Account, IList<ManoManoOffer> Offers)>> GroupByAccountAsync(
        IList<ManoManoOffer> offers)
    {
        var result = new List<(ManoManoAccount Account, IList<ManoManoOffer> Offers)>();
        var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);

        foreach (var group in offers.GroupBy(offer => offer.AccountId))
        {
            if (accounts.TryGetValue(group.Key, out var account))
                result.Add((account, group.ToList()));
        }

        return result;
    }

    /// <summary>
    /// Finds the nopCommerce product and combination by the seller SKU
    /// </summary>
    protected virtual async Task<(Product? Product, ProductAttributeCombination? Combination)> FindProductBySellerSkuAsync(
        ManoManoAccount account, string? sellerSku)
    {
        if (string.IsNullOrWhiteSpace(sellerSku))
            return (null, null);

        var sku = sellerSku.Trim();

        //strip the reference prefix of the account
        var prefix = account.ReferencePrefix?.Trim();
        if (!string.IsNullOrEmpty(prefix) && sku.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase) && sku.Length > prefix.Length)
        {
            sku = sku[prefix.Length..];
        }

        var (product, combination) = await GetProductAndCombinationByKeyAsync(sku, account.ProductKey);
        if (product is not null)
            return (product, combination);

        //a product with a combination is uploaded per combination with a seller SKU [product sku] - [combination id]
        var match = Regex.Match(sku, @"^(?<sku>.+?)[\s\-\._]+(?<id>\d+)$");
        if (match.Success && int.TryParse(match.Groups["id"].Value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var combinationId))
        {
            var (productByKey, _) = await GetProductAndCombinationByKeyAsync(match.Groups["sku"].Value, account.ProductKey);
            if (productByKey is not null)
            {
                //the combination must belong to the found product
                var productCombination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationId);
                if (productCombination is not null && productCombination.ProductId == productByKey.Id)
                    return (productByKey, productCombination);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Sets the row data of a found offer - clears the sending tracking, the change must be detected once again
    /// </summary>
    protected static void LinkOfferRow(ManoManoOffer offer, OfferInfo info, bool isOnline)
    {
        var isError = string.Equals(info.Status?.Trim(), ManoManoDefaults.OfferInfoStatusError,
            StringComparison.InvariantCultureIgnoreCase);

        offer.IdMe = info.IdMe ?? offer.IdMe;
        offer.IdMeLink = string.IsNullOrWhiteSpace(info.IdMeLink)
            ? offer.IdMeLink
            : CommonHelper.EnsureMaximumLength(info.IdMeLink.Trim(), 400);
        offer.IsOnline = isOnline;
        offer.ManoManoStatus = CommonHelper.EnsureMaximumLength(info.Status?.Trim(), 20);
        offer.LastPrice = info.Price;
        offer.LastStock = info.Stock;
        offer.Status = isError ? ManoManoOfferStatus.Rejected : isOnline ? ManoManoOfferStatus.Online : ManoManoOfferStatus.Offline;
        offer.LastError = isError
            ? CommonHelper.EnsureMaximumLength(info.Errors?.Any() == true ? string.Join("; ", info.Errors) : "Offer is rejected by the platform", 4000)
            : isOnline ? null : "Offer is not listed on the platform";
        offer.DataHash = null;
        offer.SubmittedOnUtc ??= DateTime.UtcNow;
        offer.Attempts = 0;
        offer.NextAttemptOnUtc = null;
        offer.LastStatusCheckUtc = DateTime.UtcNow;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Uploads the offers of the active accounts
    /// </summary>
    /// <param name="accountId">Account ID; null to get all</param>
    /// <param name="waitForRun">Whether to wait for a running task to finish</param>
    public virtual async Task<ManoManoRunResult> UploadOffersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new ManoManoRunResult();

        //the run is started by the schedule task and at once by the administration, while the platform works on a request
        if (!await _runLock.WaitAsync(waitForRun ? ManoManoDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var settings = await LoadSettingsAsync();
            foreach (var account in await GetActiveAccountsAsync(accountId))
            {
                try
                {
                    //an automatic account splits the chosen range of the catalog into the queue by itself
                    if (account.OfferMode == OfferMode.Automatic)
                    {
                        await EnqueueAutomaticAsync(account);
                    }

                    //new, changed and not yet synchronized rows are dispatched first, the status checking is filling the pass
                    var limit = Math.Max(1, settings.OffersPerRun);
                    var offers = await _offerService.GetOffersToUploadAsync(account.Id, DateTime.UtcNow, limit);
                    if (await ApplyCatalogSearchAsync(account, offers, result, true))
                        continue;

                    if (offers.Count < limit && await ApplyCatalogSearchAsync(account, await _offerService.GetChangedOffersAsync(account.Id, limit - offers.Count), result, false))
                        continue;

                    //a freshly submitted offer is not on the platform right away and an already found one is not checked again
                    var refreshedOffers = await _offerService.GetOffersToRefreshAsync(account.Id, DateTime.UtcNow.Add(-ManoManoDefaults.StatusRefreshInterval),
                        DateTime.UtcNow.Add(-ManoManoDefaults.SubmittedRefreshDelay), ManoManoDefaults.StatusRefreshPerRun);

                    await RunOfferInfoAsync(account, refreshedOffers, new ManoManoRunResult());
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error,
                        $"Upload run for {account.Name} failed: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _runLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Queues rows of an account for a list of products and combinations, or takes the rows that are already queued back from sending
    /// </summary>
    /// <param name="accountId">Account ID</param>
    /// <param name="productIds">Product IDs</param>
    /// <returns>A number of rows that were queued and a list of errors</returns>
    public virtual async Task<(int Queued, IList<string> Errors)> EnqueueProductsAsync(int accountId, IList<int> productIds)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null)
            return (0, new List<string> { "The account was not found" });

        var queued = 0;
        var errors = new List<string>();

        var products = await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray());
        foreach (var product in products)
        {
            var (queuedOffers, productErrors) = await EnqueueProductAsync(account, product, true);
            queued += queuedOffers.Count;
            errors.AddRange(productErrors);
        }

        if (errors.Any())
        {
            await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Warning,
                $"{errors.Count} errors while queueing the offers", string.Join(Environment.NewLine, errors));
        }

        return (queued, errors);
    }

    /// <summary>
    /// Uploads a list of offers at once, outside the queue
    /// </summary>
    /// <param name="offerIds">Row IDs</param>
    public virtual async Task<ManoManoRunResult> UploadOffersNowAsync(IList<int> offerIds)
    {
        var result = new ManoManoRunResult();

        var offers = await _offerService.GetOffersByIdsAsync(offerIds);
        foreach (var offer in offers)
        {
            //the administration takes an excluded, failed or removed row back to sending
            offer.Status = ManoManoOfferStatus.Pending;
            offer.Attempts = 0;
            offer.NextAttemptOnUtc = null;
            await _offerService.UpdateOfferAsync(offer);
        }

        if (!offers.Any())
            return result;

        //the manual upload is limited, otherwise a request of the administration could run for several minutes
        if (offers.Count > ManoManoDefaults.MaxRowsPerAdminRequest)
        {
            result.Skipped = offers.Count;
            return result;
        }

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        if (!await _runLock.WaitAsync(ManoManoDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            foreach (var (account, accountOffers) in await GroupByAccountAsync(offers))
            {
                await ApplyCatalogSearchAsync(account, accountOffers, result, true);
            }
        }
        finally
        {
            _runLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Takes the rows of a product back to sending
    /// </summary>
    /// <param name="accountId">Account ID</param>
    /// <param name="productId">Product ID</param>
    public virtual async Task<ManoManoRunResult> UploadProductNowAsync(int accountId, int productId)
    {
        var (_, errors) = await EnqueueProductsAsync(accountId, [productId]);

        var offers = (await _offerService.GetOffersByProductAsync(productId, accountId))
            .Where(offer => offer.Status != ManoManoOfferStatus.Removed)
            .ToList();

        var result = await UploadOffersNowAsync(offers.Select(offer => offer.Id).ToList());
        foreach (var error in errors)
        {
            result.Errors.Add(error);
        }

        return result;
    }

    /// <summary>
    /// Requests the current platform status of the offers
    /// </summary>
    /// <param name="offerIds">Row IDs</param>
    public virtual async Task<ManoManoRunResult> RefreshOffersNowAsync(IList<int> offerIds)
    {
        var result = new ManoManoRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var offers = (await _offerService.GetOffersByIdsAsync(offerIds))
            .Where(offer => offer.SubmittedOnUtc is not null && offer.Status is ManoManoOfferStatus.Submitted or ManoManoOfferStatus.Online or ManoManoOfferStatus.Offline)
            .Take(ManoManoDefaults.MaxRowsPerAdminRequest)
            .ToList();

        result.Skipped = offerIds.Count - offers.Count;

        foreach (var (account, accountOffers) in await GroupByAccountAsync(offers))
        {
            await RunOfferInfoAsync(account, accountOffers, result);
        }

        return result;
    }

    #endregion
}
