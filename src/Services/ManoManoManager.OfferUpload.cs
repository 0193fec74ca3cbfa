/*
 * Prepares the offer rows of one account and uploads to ManoMano, in batches, the rows that need
 * sending. Products and combinations are loaded once, each row goes through PrepareOfferAsync, and
 * the prepared uploads pass SearchCatalogProductsAsync before the PUT requests. Each row's outcome
 * is written to the row, the log and the counters of the shared result. A true return tells the
 * caller to stop working on the account because the quota was reached or access was refused.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    private async Task<bool> ApplyCatalogSearchAsync(ManoManoAccount account, IList<ManoManoOffer> offers, ManoManoRunResult result, bool force)
    {
        if (!offers.Any())
            return false;

        // Products and combinations are loaded in bulk and keyed by Id, so each row finds its own
        // without another query; a missing one reaches PrepareOfferAsync as null.
        var products = (await _productService.GetProductsByIdsAsync(offers.Select(offer => offer.ProductId).Distinct().ToArray()))
            .ToDictionary(product => product.Id);
            
        var combinationIds = offers.Where(offer => offer.CombinationId > 0).Select(offer => offer.CombinationId).Distinct().ToArray();
        var combinations = combinationIds.Any()
            ? (await _productAttributeCombinationRepository.Table.Where(combination => combinationIds.Contains(combination.Id)).ToListAsync())
                .ToDictionary(combination => combination.Id)
            : new Dictionary<int, ProductAttributeCombination>();

        var currency = await _offerBuilder.GetCurrencyAsync(account);

        var prepared = new List<PreparedOffer>();
        // Rows are handled in Id order, which also fixes their order within the upload batches.
        foreach (var offer in offers.OrderBy(offer => offer.Id))
        {
            result.Processed++;

            try
            {
                var prep = await PrepareOfferAsync(
                    account,
                    offer,
                    products.GetValueOrDefault(offer.ProductId),
                    combinations.GetValueOrDefault(offer.CombinationId),
                    currency,
                    force);

                // A row with an upload is queued, a row whose PriceValid is false counts as
                // failed, and every other row counts as skipped.
                if (prep.Upload != null)
                    prepared.Add(prep.Upload);
                else if (prep.PriceValid == false)
                    result.Failed++;
                else
                    result.Skipped++;
            }
            catch (Exception exception)
            {
                result.Failed++;
                // An exception while preparing fails only that row, and the other rows are still
                // prepared.
                await FailOfferAsync(account, offer, exception.Message, exception.ToString(), true);
            }
        }

        // When the catalog search asks to stop, every prepared row is counted as skipped and
        // nothing is sent.
        if (await SearchCatalogProductsAsync(account, prepared, result))
        {
            result.Skipped += prepared.Count;
            return true;
        }

        // For example, 250 prepared rows with a batch size of 100 give batches of 100, 100 and 50.
        var batches = prepared.Chunk(ManoManoDefaults.OffersPutBatchSize).ToList();

        for (var i = 0; i < batches.Count; i++)
        {
            var chunk = batches[i];

            var response = await _manoManoHttpClient.PutOffersAsync(account,
                chunk.Select(item => item.Request).ToList());

            var details = response.FormatDetails();

            if (!response.IsSuccess)
            {
                if (response.IsQuotaReached || response.StatusCode is 401 or 403)
                {
                    // Quota or a 401/403 skips this batch and all later ones; failing on the
                    // second of the batches 100, 100 and 50 adds 150 skipped.
                    result.Skipped += batches.Skip(i).Sum(item => item.Length);

                    if (response.IsQuotaReached)
                        result.Errors.Add(await LogQuotaReachedAsync(account, ManoManoLogType.Offer, details));
                    else
                    {
                        result.Errors.Add($"{account.Name}: {response.Error}");

                        await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error, $"ManoMano API {response.Error}", details);
                    }
                        
                    return true;
                }

                // A 409 counts the batch as skipped and leaves its rows unchanged. A 400 marks
                // each row as Error with the response text and no retry time. Any other status
                // fails each row through FailOfferAsync.
                if (response.StatusCode == 409)
                {
                    result.Skipped += chunk.Length;
                    
                    await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Warning, $"{chunk.Length} offers have already been processed", details);
                }
                else if (response.StatusCode == 400)
                {
                    result.Failed += chunk.Length;
                    foreach (var item in chunk)
                    {
                        item.Offer.Status = ManoManoOfferStatus.Error;
                        item.Offer.NextAttemptOnUtc = null;
                        item.Offer.LastError = CommonHelper.EnsureMaximumLength(response.Error, 4000);
                        await _offerService.UpdateOfferAsync(item.Offer);
                    }


                    await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error, $"{chunk.Length} offers  were rejected by ManoMano.<br/>{response.Error}", details);
                }
                else
                {
                    result.Failed += chunk.Length;
                    foreach (var item in chunk)
                        await FailOfferAsync(account, item.Offer, response.Error, details, true);
                }

                continue;
            }

            // Per-SKU results are matched to rows by case-insensitive reference, and a row without
            // a result is failed.
            var results = response.Data?.Content ?? [];

            foreach (var item in chunk)
            {
                try
                {
                    var putResult = results.FirstOrDefault(putItem =>
                        string.Equals(putItem.Sku, item.Offer.Reference, StringComparison.InvariantCultureIgnoreCase)
                    );

                    if (putResult == null)
                    {
                        result.Failed++;
                        await FailOfferAsync(account, item.Offer, "Result missing in the response from ManoManoAPI", details, true);
                        continue;
                    }

                    // Only an item status in the 2xx range submits the row. Otherwise the listed
                    // errors become the message and, formatted, the row's LastReasons; when no
                    // errors are listed, the status and reason phrase form the message and
                    // LastReasons is cleared.
                    if (putResult.Response?.Status is >= 200 and < 300)
                    {
                        await SubmitOfferAsync(item, putResult, account, details);
                        result.Succeeded++;
                    }
                    else
                    {
                        var message = putResult.Errors?.Any() == true
                            ? string.Join(" | ", putResult.Errors.Select(error => error.ToString()))
                            : $"{putResult.Response?.Status} {putResult.Response?.ReasonPhrase}".Trim();

                        item.Offer.LastReasons = putResult.Errors?.Any() == true
                            ? FormatReasons(new JObject { ["errors"] = JArray.FromObject(putResult.Errors) })
                            : null;

                        result.Failed++;
                        await FailOfferAsync(account, item.Offer, message, details, true);
                    }
                }
                catch (Exception exception)
                {
                    // An exception on one row is recorded on that row only, and the remaining rows
                    // of the batch are still handled.
                    result.Failed++;
                    await FailOfferAsync(account, item.Offer, exception.Message, exception.ToString(), true);
                }
            }
        }

        return false;
    }
}
