/*
 * Builds and maintains the local offer queue. EnqueueProductAsync checks a product, then creates
 * or updates one offer row for a simple product or one row per attribute combination through
 * SaveOfferRowAsync, which keeps EAN and reference unique per account. EnqueueAutomaticAsync runs
 * this for a batch of selected products and leaves a skipped-product marker when none of a
 * product's rows could be saved. FailOfferAsync and SkipOfferAsync are the shared ends for offers
 * that fail or are excluded.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    /// <summary>
    /// Creates or updates the offer row for a product or one of its attribute combinations.
    /// </summary>
    protected virtual async Task<(ManoManoOffer Offer, string Error)> SaveOfferRowAsync(ManoManoAccount account, int productId, int combinationId, string ean, string reference, bool requeue)
    {
        var now = DateTime.UtcNow;
        // Rows are identified by product and combination. Combination id 0 is the product-level
        // row.
        var offer = await _offerService.GetOfferAsync(account.Id, productId, combinationId);
        if (offer == null)
        {
            // A new row is refused when its EAN or its reference is already used by another offer
            // on the account.
            var existingByEan = await _offerService.GetOfferByEanAsync(account.Id, ean);
            if (existingByEan != null)
                return (null, $"EAN {ean} already belongs to offer {ComposeUniqueId(existingByEan)}");

            var existingByReference = await _offerService.GetOfferByReferenceAsync(account.Id, reference);
            if (existingByReference != null)
                return (null, $"SKU {reference} already belongs to offer {ComposeUniqueId(existingByReference)}");

            offer = new ManoManoOffer
            {
                AccountId = account.Id,
                ProductId = productId,
                CombinationId = combinationId,
                Ean = ean,
                Reference = reference,
                Status = ManoManoOfferStatus.Pending,
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            };

            await _offerService.InsertOfferAsync(offer);
            return (offer, null);
        }

        var shouldUpdate = false;
        // The EAN may change only before the first submission. Clearing Mmid and the title makes
        // the catalog EAN search run again for the new value.
        if (!offer.SubmittedOnUtc.HasValue && !string.Equals(offer.Ean, ean, StringComparison.InvariantCultureIgnoreCase))
        {
            var existingByEan = await _offerService.GetOfferByEanAsync(account.Id, ean);
            // The row's own id is excluded, so re-saving the same EAN is not a conflict.
            if (existingByEan != null && existingByEan.Id != offer.Id)
                return (null, $"EAN {ean} already belongs to offer {ComposeUniqueId(existingByEan)}");

            offer.Ean = ean;
            offer.Mmid = null;
            offer.CatalogTitle = null;
            shouldUpdate = true;
        }

        // Requeueing resets the attempt count and retry time, so an Abandoned offer gets its full
        // attempt budget again.
        if (requeue)
        {
            offer.Status = ManoManoOfferStatus.Pending;
            offer.Attempts = 0;
            offer.NextAttemptOnUtc = null;
            offer.LastError = null;
            shouldUpdate = true;
        }

        // The reference of an existing row is not updated here. A save happens only when the EAN
        // changed or the row was requeued.
        if (shouldUpdate)
            await _offerService.UpdateOfferAsync(offer);

        return (offer, null);
    }

    /// <summary>
    /// Enqueues one product and returns created offers plus validation messages.
    /// </summary>
    protected virtual async Task<(IList<ManoManoOffer> Offers, IList<string> Errors)> EnqueueProductAsync(ManoManoAccount account, Product product, bool requeue)
    {
        var offers = new List<ManoManoOffer>();
        var errors = new List<string>();
        // Read with ?. so the ineligibility message can be built even when product is null.
        var productName = product?.Name;
        var productId = product?.Id;

        var ineligibilityReason = await GetIneligibilityReasonAsync(account, product);
        if (!string.IsNullOrEmpty(ineligibilityReason))
        {
            errors.Add($"{productName} ({productId}): {ineligibilityReason}");
            return (offers, errors);
        }

        var productLabel = $"{product.Name} ({product.Id})";

        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
        // With no combinations, a single product-level row with combination id 0 is used.
        if (!combinations.Any())
        {
            var ean = _offerBuilder.GetEan(product, null);
            if (string.IsNullOrEmpty(ean))
            {
                errors.Add($"{productLabel}: EAN is empty.");
                return (offers, errors);
            }

            var reference = _offerBuilder.GetReference(account, product, null);
            if (string.IsNullOrEmpty(reference))
            {
                errors.Add($"{productLabel}: {account.ProductKey} is empty.");
                return (offers, errors);
            }

            // The marker is removed before saving so the product and combination id 0 lookup finds
            // no marker row.
            await DeleteSkippedProductMarkerAsync(account, product.Id);

            var (offer, error) = await SaveOfferRowAsync(account, product.Id, 0, ean, reference, requeue);
            if (offer == null)
                errors.Add($"{productLabel}: {error}");
            else
                offers.Add(offer);

            return (offers, errors);
        }

        // When no combination has an EAN, the product is rejected as a whole and its marker is
        // kept.
        if (!combinations.Any(combination => !string.IsNullOrEmpty(_offerBuilder.GetEan(product, combination))))
        {
            errors.Add($"{productLabel}: no attribute combinations with EAN.");
            return (offers, errors);
        }

        await DeleteSkippedProductMarkerAsync(account, product.Id);

        // Each combination fails on its own. For example, three combinations with one empty EAN
        // give two rows and one error.
        foreach (var combination in combinations)
        {
            var ean = _offerBuilder.GetEan(product, combination);
            if (string.IsNullOrEmpty(ean))
            {
                errors.Add($"{productLabel}: combination {combination.Id} has empty EAN.");
                continue;
            }

            var reference = _offerBuilder.GetReference(account, product, combination);
            if (string.IsNullOrEmpty(reference))
            {
                errors.Add($"{productLabel}: combination {combination.Id} has empty {account.ProductKey}.");
                continue;
            }

            var (offer, error) = await SaveOfferRowAsync(account, product.Id, combination.Id, ean, reference, requeue);
            if (offer == null)
                errors.Add($"{productLabel}: combination {combination.Id}: {error}");
            else
                offers.Add(offer);
        }

        return (offers, errors);
    }

    /// <summary>
    /// Adds a batch of automatically selected products to the offer queue.
    /// </summary>
    protected virtual async Task EnqueueAutomaticAsync(ManoManoAccount account)
    {
        var productIds = await _offerService.GetProductIdsToListAsync(account, ManoManoDefaults.AutoEnqueuePerRun);
        if (!productIds.Any())
            return;

        var queued = 0;
        var errors = new List<string>();
        var products = await _productService.GetProductsByIdsAsync(productIds.ToArray());
        foreach (var product in products)
        {
            var (offers, enqueueErrors) = await EnqueueProductAsync(account, product, requeue: false);
            // Counts products, not offers: a product with three combination rows adds 1.
            queued += offers.Any() ? 1 : 0;
            errors.AddRange(enqueueErrors);

            // A product with no saved row gets a skipped marker that carries its errors.
            if (!offers.Any())
                await SaveSkippedProductMarkerAsync(account, product, enqueueErrors);
        }

        var errorsText = errors.Any() ? $" Errors: {errors.Count}." : string.Empty;

        await _logService.LogAsync(
            account,
            ManoManoLogType.Offer,
            errors.Any() ? ManoManoLogLevel.Warning : ManoManoLogLevel.Info,
            $"Automatic product selection queued {queued} products.{errorsText}",
            errors.Any() ? string.Join(Environment.NewLine, errors) : null);
    }

    /// <summary>
    /// Records an offer failure and keeps retrying until the configured attempt limit is reached.
    /// </summary>
    protected virtual async Task FailOfferAsync(ManoManoAccount account, ManoManoOffer offer, string error, string details, bool countAttempt = true)
    {
        var settings = await LoadSettingsAsync();
        // The limit is at least 1 even when the setting is 0 or negative.
        var maxAttempts = Math.Max(1, settings.MaxAttempts);
        if (countAttempt)
            offer.Attempts++;
        offer.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        // For example, with MaxAttempts 3, the first and second failures give Error with a retry
        // delay and the third gives Abandoned. With countAttempt false, Status is Error with no
        // retry time.
        if (countAttempt && offer.Attempts >= maxAttempts)
        {
            offer.Status = ManoManoOfferStatus.Abandoned;
            offer.NextAttemptOnUtc = null;
        }
        else
        {
            offer.Status = ManoManoOfferStatus.Error;
            offer.NextAttemptOnUtc = countAttempt
                ? DateTime.UtcNow.Add(GetRetryDelay(offer.Attempts))
                : null;
        }

        await _offerService.UpdateOfferAsync(offer);
        // The attempt count is shown only when this failure counted.
        var attemptText = countAttempt ? $"; attempt {offer.Attempts}/{maxAttempts}" : null;

        await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error,
            $"Offer {GetOfferText(offer)} failed{attemptText}: {error}",
            details, 0, offer.ProductId, offer.Reference);
    }

    /// <summary>
    /// Marks an offer as skipped and stores the reason in the offer log.
    /// </summary>
    protected virtual async Task SkipOfferAsync(ManoManoAccount account, ManoManoOffer offer, string reason)
    {
        // Clearing NextAttemptOnUtc stops retries. Only a requeue in SaveOfferRowAsync resets a
        // skipped row to Pending.
        offer.Status = ManoManoOfferStatus.Skipped;
        offer.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        offer.NextAttemptOnUtc = null;
        await _offerService.UpdateOfferAsync(offer);
        await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Warning,
            $"Offer {GetOfferText(offer)} skipped: {reason}", null, 0, offer.ProductId, offer.Reference);
    }
}
