/*
 * Prepares offer uploads and reacts to ManoMano's answers. PrepareOfferAsync turns an offer row
 * into a PreparedOffer, or returns null when the row is ineligible, unchanged or has no price,
 * updating the row in those cases. SearchCatalogProductsAsync then checks the EANs of new prepared
 * offers against the catalog and removes failed items from the prepared list in place.
 * ApplyOfferInfoAsync maps one offer info row onto the local status and logs only status changes.
 * Failures go through FailOfferAsync, which counts attempts toward abandonment, and exclusions go
 * through SkipOfferAsync.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    #region Utilities

    /// <summary>
    /// Upload is null when nothing is sent. PriceValid is false only when no price could be sent,
    /// and null otherwise.
    /// </summary>
    protected virtual async Task<(PreparedOffer Upload, bool? PriceValid)> PrepareOfferAsync(ManoManoAccount account,
        ManoManoOffer offer, Product product, ProductAttributeCombination combination, Currency currency, bool force)
    {
        var reason = await GetIneligibilityReasonAsync(account, product);
        // A row that points to a combination which no longer exists becomes ineligible.
        if (string.IsNullOrEmpty(reason) && offer.CombinationId > 0 && combination is null)
            reason = ManoManoDefaults.CombinationNotFoundReason;
        if (!string.IsNullOrEmpty(reason))
        {
            // An already submitted offer is not skipped. Pending, Error or Abandoned become
            // Submitted, retries stop and the reason is stored in LastError.
            if (offer.SubmittedOnUtc.HasValue)
            {
                if (offer.Status is ManoManoOfferStatus.Pending or ManoManoOfferStatus.Error or ManoManoOfferStatus.Abandoned)
                    offer.Status = ManoManoOfferStatus.Submitted;

                offer.NextAttemptOnUtc = null;
                offer.SubmittedOnUtc = DateTime.UtcNow;
                offer.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
                await _offerService.UpdateOfferAsync(offer);

                // Only a forced run writes a log for an ineligible offer that was already
                // submitted.
                if (force)
                    await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Warning,
                        $"{ManoManoDefaults.LiveCheckMessagePrefix}{GetOfferText(offer)}{ManoManoDefaults.AutomaticVerificationSkippedPrefix}{reason}",
                        null, 0, offer.ProductId, offer.Reference);

                return (null, null);
            }

            // An ineligible offer that was never submitted becomes Skipped.
            await SkipOfferAsync(account, offer, reason);
            return (null, null);
        }

        if (IsSkippedProductMarker(offer))
        {
            // Keeps the marker's own stored reason when one exists.
            await SkipOfferAsync(account, offer, offer.LastError ?? ManoManoDefaults.NotSelectedProductReason);
            return (null, null);
        }

        var weight = await _offerBuilder.GetWeightAsync(account, product);
        var hash = ManoManoOfferBuilder.ComputeDataHash(account, offer, product, weight);
        // New means never submitted and no price ever recorded.
        var isNew = !offer.SubmittedOnUtc.HasValue && !offer.LastPrice.HasValue;
        // Skips unchanged offers that are already submitted or known on ManoMano. The hash is
        // compared case-insensitively. Only SubmittedOnUtc is touched, which marks the offer as
        // checked.
        if (!force && !isNew
                   && offer.Status is ManoManoOfferStatus.Submitted or ManoManoOfferStatus.Online or ManoManoOfferStatus.Offline
                   && string.Equals(offer.DataHash, hash, StringComparison.InvariantCultureIgnoreCase))
        {
            offer.SubmittedOnUtc = DateTime.UtcNow;
            await _offerService.UpdateOfferAsync(offer);
            return (null, null);
        }

        var (price, priceValidState) = await _offerBuilder.GetPriceAsync(account, currency, product, combination);
        // The current price is sent when price upload is on, for new offers, or when no earlier
        // price exists. Otherwise the last sent price is resent. For example, with UploadPrices
        // off and LastPrice 19.99, 19.99 is sent whatever the store price is now.
        var sentPrice = account.UploadPrices || isNew || !offer.LastPrice.HasValue ? price : offer.LastPrice;
        if (!sentPrice.HasValue)
        {
            // Counts as an attempt, so repeated price failures can end in Abandoned.
            await FailOfferAsync(account, offer, $"{ManoManoDefaults.PriceErrorPrefix}{priceValidState}", null, true);
            return (null, false);
        }

        // Uses the same rule as the price, so a resent old price keeps its old retail price.
        var retailPrice = account.UploadPrices || isNew || !offer.LastPrice.HasValue
            ? await _offerBuilder.GetRetailPriceAsync(account, currency, product, sentPrice)
            : offer.LastRetailPrice;

        var stock = await _offerBuilder.GetStockAsync(account, product, combination,
            isCombinationRow: offer.CombinationId > 0);
        // Uses the same rule for stock: with UploadStock off, an existing offer keeps its last
        // sent stock.
        var sentStock = account.UploadStock || isNew || offer.LastStock == null ? stock : offer.LastStock.Value;

        var request = ManoManoOfferBuilder.BuildOfferRequest(account, offer, product, isNew, sentPrice.Value, retailPrice,
            sentStock, weight);

        return (new PreparedOffer(offer, request, hash, isNew), null);
    }

    protected virtual async Task<bool> SearchCatalogProductsAsync(ManoManoAccount account,
        List<PreparedOffer> prepared, ManoManoRunResult result)
    {
        var platform = GetPlatform(account);
        // Only new offers with no catalog id and a real EAN are searched. Linked-offer marker EANs
        // are not.
        var toSearch = prepared.Where(item => item.IsNew && !item.Offer.Mmid.HasValue
                                              && !ManoManoOfferBuilder.IsMarkerEan(item.Offer.Ean)).ToList();
        foreach (var chunk in toSearch.Chunk(ManoManoDefaults.EanSearchBatchSize))
        {
            // Distinct values mean combinations that share an EAN are sent once per chunk.
            var eans = chunk.Select(item => item.Offer.Ean).Distinct().ToList();
            var response = await _manoManoHttpClient.SearchProductsByEanAsync(account, eans);
            if (!response.IsSuccess)
            {
                // A quota hit or rejected credentials return true. The caller receives the
                // remaining prepared items untouched, including the rest of this chunk.
                if (response.IsQuotaReached || response.StatusCode is 401 or 403)
                {
                    if (response.IsQuotaReached)
                        result.Errors.Add(await LogQuotaReachedAsync(account, ManoManoLogType.Offer, response.FormatDetails()));
                    else
                    {
                        result.Errors.Add($"{account.Name}: {response.Error}");
                        await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error,
                            $"{ManoManoDefaults.CatalogEanSearchErrorPrefix}{response.Error}", response.FormatDetails());
                    }

                    return true;
                }

                // Any other failure fails every offer in the chunk as a counted attempt, and the
                // next chunk is still tried.
                foreach (var item in chunk)
                {
                    result.Failed++;
                    prepared.Remove(item);
                    await FailOfferAsync(account, item.Offer, $"{ManoManoDefaults.CatalogEanSearchErrorPrefix}{response.Error}",
                        response.FormatDetails(), true);
                }

                continue;
            }

            var found = response.Data?.Content ?? [];
            foreach (var item in chunk)
            {
                var match = found.FirstOrDefault(product => ManoManoOfferBuilder.IsSameIdentifier(product.Ean, item.Offer.Ean));
                // A null IsPublishable counts as publishable. Only an explicit false or no match
                // fails the item.
                if (match is null || match.IsPublishable == false)
                {
                    var publishableReason = match is not null
                        ? string.Format(ManoManoDefaults.EanNotEnabledWithReasonFormat, item.Offer.Ean, platform.Code,
                            match.PublishableErrorMessage ?? string.Empty)
                        : string.Format(ManoManoDefaults.EanNotEnabledFormat, item.Offer.Ean, platform.Code);
                    if (match is not null)
                    {
                        // The catalog id and title are kept even for a rejected EAN, which
                        // excludes the offer from later EAN searches because those require an
                        // empty Mmid.
                        item.Offer.Mmid = match.Mmid;
                        item.Offer.CatalogTitle = CommonHelper.EnsureMaximumLength(match.Title, 400);
                    }

                    result.Failed++;
                    prepared.Remove(item);
                    await FailOfferAsync(account, item.Offer, publishableReason, response.FormatDetails(), true);
                    continue;
                }

                // A publishable match stays in prepared with its catalog id set.
                item.Offer.Mmid = match.Mmid;
                item.Offer.CatalogTitle = CommonHelper.EnsureMaximumLength(match.Title, 400);
            }
        }

        // False tells the caller the run may go on.
        return false;
    }

    #endregion

    /// <summary>
    /// Status mapping: an error status fails the offer as a counted attempt, in progress means
    /// Submitted, and anything else means Online or Offline according to isOnline.
    /// </summary>
    protected virtual async Task ApplyOfferInfoAsync(ManoManoAccount account, ManoManoOffer offer,
        OfferInfo info, bool isOnline, string? details)
    {
        // Kept so that only a real status change is logged below.
        var previousStatus = offer.Status;
        offer.IsOnline = isOnline;
        offer.ManoManoStatus = CommonHelper.EnsureMaximumLength(info.Status?.Trim(), 20);
        // A missing IdMe or link keeps the stored value instead of clearing it.
        offer.IdMe = info.IdMe ?? offer.IdMe;
        offer.IdMeLink = string.IsNullOrWhiteSpace(info.IdMeLink)
            ? offer.IdMeLink
            : CommonHelper.EnsureMaximumLength(info.IdMeLink.Trim(), 400);
        offer.LastStatusCheckUtc = DateTime.UtcNow;

        // Only the offerInfo entry is replaced. Other reason entries already stored on the offer
        // are kept.
        var resolvedReasons = ParseReasons(offer);
        resolvedReasons["offerInfo"] = JObject.FromObject(new
        {
            status = info.Status,
            online = isOnline,
            price = info.Price,
            stock = info.Stock,
            errors = info.Errors,
            id_me = info.IdMe,
            id_me_link = info.IdMeLink
        });
        offer.LastReasons = FormatReasons(resolvedReasons);

        if (string.Equals(info.Status?.Trim(), ManoManoDefaults.OfferInfoStatusError, StringComparison.InvariantCultureIgnoreCase))
        {
            var description = info.Errors?.Any(text => !string.IsNullOrWhiteSpace(text)) == true
                ? string.Join("; ", info.Errors.Where(text => !string.IsNullOrWhiteSpace(text)))
                : ManoManoDefaults.RequestRejectedLog;

            // FailOfferAsync saves the offer, including the fields set above, and writes its own
            // log, so the transition log below is not reached.
            await FailOfferAsync(account, offer, description, details, true);
            return;
        }

        if (string.Equals(info.Status?.Trim(), ManoManoDefaults.OfferInfoStatusInProgress, StringComparison.InvariantCultureIgnoreCase))
            offer.Status = ManoManoOfferStatus.Submitted;
        else
        {
            offer.Status = isOnline ? ManoManoOfferStatus.Online : ManoManoOfferStatus.Offline;
            var reason = GetFirstInactiveReason(resolvedReasons);
            // For example, reason "x" gives the header followed by ": x", and an empty reason
            // gives the header alone. Online offers clear LastError.
            offer.LastError = isOnline ? null : $"{ManoManoDefaults.OfferNotVisibleHeader}{(string.IsNullOrEmpty(reason) ? string.Empty : $": {reason}")}";
        }

        await _offerService.UpdateOfferAsync(offer);

        if (previousStatus != offer.Status)
        {
            // Hidden offers log a warning. Visible and in-review offers log at info level.
            var level = offer.Status == ManoManoOfferStatus.Offline ? ManoManoLogLevel.Warning : ManoManoLogLevel.Info;
            var message = offer.Status switch
            {
                ManoManoOfferStatus.Online =>
                    $"{GetOfferText(offer)}{ManoManoDefaults.OfferVisibleSuffix}",
                ManoManoOfferStatus.Offline =>
                    $"{GetOfferText(offer)}{ManoManoDefaults.OfferHiddenPrefix}{offer.LastError}",
                _ =>
                    $"{GetOfferText(offer)}{ManoManoDefaults.OfferSubmittedForReviewSuffix}"
            };

            await _logService.LogAsync(account, ManoManoLogType.Offer, level, message, details, 0,
                offer.ProductId, offer.Reference);
        }
    }
}
