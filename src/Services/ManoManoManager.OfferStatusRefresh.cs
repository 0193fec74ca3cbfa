/*
 * Refreshes the platform state of submitted offers in SKU batches. A first query asks for visible
 * offers, and a second query looks up the SKUs the first query did not return and treats its
 * matches as hidden. Matched rows go through ApplyOfferInfoAsync, rows missing from both answers
 * go to MarkOfferNotFoundYetAsync, and all counts go into the shared result. A true return tells
 * the caller to stop calling the API for this account because the quota was reached or access was
 * refused.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    public async Task<bool> RunOfferInfoAsync(ManoManoAccount account, IList<ManoManoOffer> offers, ManoManoRunResult result)
    {
        // Rows never submitted are ignored and not counted. SKUs in a batch are deduplicated
        // case-insensitively, so rows that share a reference share one lookup entry.
        foreach (var offerBatch in offers.Where(offer => offer.SubmittedOnUtc.HasValue).Chunk(ManoManoDefaults.OfferInfoSkusPerRequest))
        {
            var skus = offerBatch
                .Select(offer => offer.Reference)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            // Only page 1 of OfferInfoPageSize items is read for each batch, and the matches from
            // this first call are treated as visible.
            var response = await _manoManoHttpClient.GetOffersInfoAsync(
                account,
                skus,
                true,
                1,
                ManoManoDefaults.OfferInfoPageSize);

            if (!response.IsSuccess)
            {
                // Quota or a 401/403 ends the run for this account, and the rows of this batch are
                // not counted. The quota message is logged by LogQuotaReachedAsync, and other
                // stopping errors are logged here.
                if (response.IsQuotaReached || response.StatusCode is 401 or 403)
                {
                    result.Errors.Add(response.IsQuotaReached
                        ? await LogQuotaReachedAsync(account, ManoManoLogType.Offer, response.FormatDetails())
                        : $"{account.Name}: {response.Error}");

                    if (!response.IsQuotaReached)
                        await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error, $"API-Calls gestoppt: {response.Error}", response.FormatDetails());

                    return true;
                }

                // Any other failure fails only this batch, and the next batch is tried.
                result.Processed += offerBatch.Length;
                result.Failed += offerBatch.Length;
                await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error, $"Angebotspruefung fuer {offerBatch.Length} ManoMano-Angebote fehlgeschlagen: {response.Error}", response.FormatDetails());
                continue;
            }

            // Keys are trimmed and case-insensitive, and TryAdd keeps the first entry for a SKU,
            // so a visible match is not replaced by a hidden one.
            var found = new Dictionary<string, (OfferInfo Offer, bool IsVisible)>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var item in response.Data?.Content?.Where(item => !string.IsNullOrWhiteSpace(item.Sku)) ?? Array.Empty<OfferInfo>())
                found.TryAdd(item.Sku.Trim(), (item, true));

            var lookupDetails = response.FormatDetails();
            var hiddenLookupFailed = false;
            var isQuotaReached = false;
            // Only SKUs missing from the visible answer are queried again, this time with false.
            var hiddenLookupSkus = skus.Where(sku => !found.ContainsKey(sku.Trim())).ToList();
            if (hiddenLookupSkus.Any())
            {
                var hiddenResponse = await _manoManoHttpClient.GetOffersInfoAsync(
                    account,
                    hiddenLookupSkus,
                    false,
                    1,
                    ManoManoDefaults.OfferInfoPageSize);

                // The details of both answers are joined so each row's log shows the whole
                // exchange.
                lookupDetails = $"{lookupDetails}{Environment.NewLine}{Environment.NewLine}{hiddenResponse.FormatDetails()}";
                if (hiddenResponse.IsSuccess)
                {
                    foreach (var item in hiddenResponse.Data?.Content?.Where(item => !string.IsNullOrWhiteSpace(item.Sku)) ?? Array.Empty<OfferInfo>())
                        found.TryAdd(item.Sku.Trim(), (item, false));
                }
                else
                {
                    // After a failed second query, unmatched rows are counted as failed instead of
                    // being marked as not found, because they may still exist as hidden offers.
                    hiddenLookupFailed = true;
                    // Quota or a 401/403 on the second query still lets this batch's matches be
                    // applied, then ends the run once the batch is done.
                    isQuotaReached = hiddenResponse.IsQuotaReached || hiddenResponse.StatusCode is 401 or 403;
                    if (hiddenResponse.IsQuotaReached)
                    {
                        result.Errors.Add(await LogQuotaReachedAsync(account, ManoManoLogType.Offer, hiddenResponse.FormatDetails()));
                    }
                    else
                    {
                        await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error, $"Nachpruefung fuer nicht gefundene ManoMano-Angebote fehlgeschlagen: {hiddenResponse.Error}", hiddenResponse.FormatDetails());
                    }
                }
            }

            foreach (var offer in offerBatch)
            {
                result.Processed++;

                try
                {
                    if (found.TryGetValue(offer.Reference.Trim(), out var offerInfo))
                    {
                        await ApplyOfferInfoAsync(account, offer, offerInfo.Offer, offerInfo.IsVisible, lookupDetails);
                        result.Succeeded++;
                        continue;
                    }

                    if (hiddenLookupFailed)
                    {
                        result.Failed++;
                        continue;
                    }

                    // A row missing from both answers counts as skipped, not failed.
                    await MarkOfferNotFoundYetAsync(account, offer, lookupDetails);
                    result.Skipped++;
                }
                catch (Exception exception)
                {
                    result.Failed++;
                    // An error on one row is logged with its product and reference and does not
                    // stop the other rows.
                    await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error, $"Flag-Update fuer ManoMano-Angebot {GetOfferText(offer)} fehlgeschlagen: {exception.Message}", exception.ToString(), productId: offer.ProductId, reference: offer.Reference);
                }
            }

            if (isQuotaReached)
                return true;
        }

        return false;
    }
}
