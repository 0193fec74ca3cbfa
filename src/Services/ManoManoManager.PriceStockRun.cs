/*
 * RunPriceStockAsync works out each offer's price and stock and compares them with the values last
 * uploaded. It collects up to maxUpdates changed offers and sends them in batches through
 * SendOfferUpdatesAsync. Accepted values are stored, and values for rejected offers are cleared so
 * they are sent again. Given explicit offers, it makes a single pass over them. Given null, it
 * pages through the account's offers starting from a resume id kept in _priceStockResumeOfferIds
 * between runs. Warnings and results are logged after sending, and a missing-currency warning at
 * most once a day for each account.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services
{
    /// <summary>
    /// Orchestrates the MANO&MANO synchronization pipeline.
    /// </summary>
    public partial class ManoManoManager
    {
        #region Methods - scheduled runs

        /// <summary>
        /// Updates prices and stock for offers whose computed values differ from the last uploaded values.
        /// </summary>
        public async Task RunPriceStockAsync(ManoManoAccount account, IList<ManoManoOffer> offers, ManoManoRunResult result, bool force, int maxUpdates)
        {
            var warnings = new List<string>();
            var updates = new List<(ManoManoOffer Offer, OfferUpdateItem Update)>();

            // With no published currency, no prices are computed. Stock can still be sent.
            var currency = await _offerBuilder.GetCurrencyAsync(account);
            string currencyWarning = null;
            if (account.UploadPrices && currency is null)
                currencyWarning = $"The selected currency {GetPlatform(account).CurrencyCode} is not published in this store.";

            //without explicit offers, continue from the offer where the previous run stopped
            var fromOfferId = offers == null ? _priceStockResumeOfferIds.GetValueOrDefault(account.Id) : 0;
            // This tracks the last offer examined, which becomes the resume point if the quota
            // fills.
            var lastOfferId = fromOfferId;

            while (updates.Count < maxUpdates)
            {
                // The page size is OfferUpdateBatchSize, or maxUpdates if that is larger. With
                // explicit offers the same list is used, and the break at the end of the loop
                // makes it a single pass.
                var pageOffers = offers ?? await _offerService.GetPriceStockOffersAsync(account.Id, fromOfferId, Math.Max(ManoManoDefaults.OfferUpdateBatchSize, maxUpdates));
                if (!pageOffers.Any())
                    break;
                // The highest id on this page is passed as the start of the next page query.
                fromOfferId = pageOffers.Max(offer => offer.Id);

                var products = await _productService.GetProductsByIdsAsync(pageOffers.Select(offer => offer.ProductId).Distinct().ToArray());
                var productsById = products.ToDictionary(product => product.Id);

                var combinationIds = pageOffers.Where(offer => offer.CombinationId > 0).Select(offer => offer.CombinationId).Distinct().ToArray();
                // Combinations are loaded in one query. An offer with CombinationId 0 looks up key
                // 0 and gets null.
                var combinationsById = combinationIds.Any()
                    ? (await _productAttributeCombinationRepository.Table.Where(combination => combinationIds.Contains(combination.Id)).ToListAsync()).ToDictionary(combination => combination.Id)
                    : new Dictionary<int, ProductAttributeCombination>();

                foreach (var offer in pageOffers)
                {
                    if (updates.Count >= maxUpdates)
                        break;

                    lastOfferId = offer.Id;

                    try
                    {
                        var product = productsById.GetValueOrDefault(offer.ProductId);
                        var combination = combinationsById.GetValueOrDefault(offer.CombinationId);

                        decimal? price = null;
                        decimal? retailPrice = null;

                        if (account.UploadPrices && product is not null && !product.Deleted && currency is not null)
                        {
                            (price, var priceError) = await _offerBuilder.GetPriceAsync(account, currency, product, combination);

                            // A price error skips only the price. The offer can still get a stock
                            // update.
                            if (!string.IsNullOrEmpty(priceError))
                            {
                                warnings.Add(GetOfferText(offer) + ": " + priceError);
                            }
                            else
                            {
                                retailPrice = await _offerBuilder.GetRetailPriceAsync(account, currency, product, price);
                            }
                        }

                        int? stock = account.UploadStock
                            ? await _offerBuilder.GetStockAsync(account, product, combination, offer.CombinationId > 0)
                            : null;

                        // For example, LastPrice 19.90 and a new price of 19.90 with the same
                        // retail price means no price change. If stock is 5 against LastStock 3,
                        // an item with Stock only and Price null is sent.
                        var priceChanged = price.HasValue && (force || offer.LastPrice != price || offer.LastRetailPrice != retailPrice);
                        var stockChanged = stock.HasValue && (force || offer.LastStock != stock);

                        if (!priceChanged && !stockChanged)
                            continue;

                        updates.Add((offer, new OfferUpdateItem
                        {
                            Sku = offer.Reference,
                            Price = priceChanged ? new OfferUpdatePrice { PriceVatIncluded = price.Value, RetailPriceVatIncluded = retailPrice } : null,
                            Stock = stockChanged ? new OfferUpdateStock { Quantity = stock.Value } : null
                        }));
                    }
                    catch (Exception ex)
                    {
                        // An exception for one offer is counted and logged, and the loop moves on
                        // to the next offer.
                        result.Failed++;
                        await _logService.LogAsync(account, ManoManoLogType.PriceStock, ManoManoLogLevel.Error, "Offer " + GetOfferText(offer) + ": " + ex.Message, ex.ToString(), 0, offer.ProductId, offer.Reference);
                    }
                }

                if (offers != null)
                    break;
            }

            if (offers == null)
                _priceStockResumeOfferIds[account.Id] = updates.Count >= maxUpdates ? lastOfferId : 0;

            //send the updates in batches
            var updatedPrices = 0;
            var updatedStocks = 0;

            foreach (var batch in updates.Chunk(ManoManoDefaults.OfferUpdateBatchSize))
            {
                // Processed counts a batch even when that batch then fails.
                result.Processed += batch.Length;

                var outcome = await SendOfferUpdatesAsync(account, batch.Select(update => update.Update).ToList());
                if (!string.IsNullOrEmpty(outcome.Error))
                {
                    result.Failed += batch.Length;

                    if (outcome.IsQuotaReached)
                        result.Errors.Add(await LogQuotaReachedAsync(account, ManoManoLogType.PriceStock, outcome.Details));
                    else
                    {
                        result.Errors.Add(outcome.Error);
                        await _logService.LogAsync(account, ManoManoLogType.PriceStock, ManoManoLogLevel.Error, $"Failed to update {batch.Length} offers: {outcome.Error}", outcome.Details);
                    }

                    // The first failing batch stops all remaining batches.
                    break;
                }

                //the offers rejected by the marketplace are reported per SKU inside the batch and must be retried
                foreach (var (offer, update) in batch)
                {
                    // The offer is matched by its exact Reference against the trimmed SKU keys.
                    // Clearing the Last values makes the next comparison see a change and send the
                    // offer again.
                    if (outcome.SkuErrors.TryGetValue(offer.Reference, out var skuError))
                    {
                        result.Failed++;

                        offer.LastPrice = null;
                        offer.LastRetailPrice = null;
                        offer.LastStock = null;
                        offer.LastError = CommonHelper.EnsureMaximumLength("MANO&MANO update rejected: " + skuError, 4000);
                        await _offerService.UpdateOfferAsync(offer);

                        await _logService.LogAsync(account, ManoManoLogType.PriceStock, ManoManoLogLevel.Error, "Offer " + GetOfferText(offer) + " update rejected: " + skuError, outcome.Details, 0, offer.ProductId, offer.Reference);

                        continue;
                    }

                    // Only the parts that were actually sent are stored as last uploaded.
                    if (update.Price is not null)
                    {
                        offer.LastPrice = update.Price.PriceVatIncluded;
                        offer.LastRetailPrice = update.Price.RetailPriceVatIncluded;
                        updatedPrices++;
                    }

                    if (update.Stock is not null)
                    {
                        offer.LastStock = update.Stock.Quantity;
                        updatedStocks++;
                    }

                    //clear outdated validation errors so that fixed offers are uploaded again
                    if (offer.LastError?.StartsWith("MANO&MANO update rejected: ", StringComparison.Ordinal) == true)
                        offer.LastError = null;

                    await _offerService.UpdateOfferAsync(offer);
                    result.Succeeded++;
                }
            }

            if (!string.IsNullOrEmpty(currencyWarning))
            {
                //log the missing-currency warning only once per account per day to avoid flooding the hourly log
                if (!_priceWarningDates.TryGetValue(account.Id, out var lastWarningDate) || lastWarningDate < DateTime.UtcNow.AddDays(-1))
                {
                    _priceWarningDates[account.Id] = DateTime.UtcNow;
                    await _logService.LogAsync(account, ManoManoLogType.PriceStock, ManoManoLogLevel.Warning, currencyWarning);
                }
            }

            if (warnings.Any())
                await _logService.LogAsync(account, ManoManoLogType.PriceStock, ManoManoLogLevel.Warning, $"{warnings.Count} offers were skipped", string.Join(Environment.NewLine, warnings.Take(500)));

            if (updatedPrices > 0 || updatedStocks > 0)
                await _logService.LogAsync(account, ManoManoLogType.PriceStock, ManoManoLogLevel.Success, string.Format(CultureInfo.InvariantCulture, "Updated {0} prices and {1} stocks", updatedPrices, updatedStocks));
        }
        #endregion
    }
}
