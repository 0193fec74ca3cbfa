/*
 * Helpers for the ManoMano integration. DeletePersonalDataAsync erases address data in batches
 * once the retention period has passed. SendOfferUpdatesAsync sends one offer batch and turns the
 * API response into an outcome. SyncPriceStockAsync (scheduled) and SyncPriceStockNowAsync
 * (selected offers) both feed RunPriceStockAsync while holding the shared _offerUpdateLock, so
 * only one offer upload runs at a time. ResolveCarrier picks a carrier name and tracking URL from
 * account settings. FailShipmentAsync and SetShipmentStatusAsync keep the shipment retry state on
 * the order record.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services
{
    public partial class ManoManoManager
    {
        /// <summary>
        /// A retention of zero or less turns cleanup off. Each call handles at most
        /// PiiCleanupBatchSize records whose cutoff is now minus the retention days, so 30 days
        /// means records older than 30 days as the service selects them.
        /// </summary>
        public virtual async Task DeletePersonalDataAsync()
        {
            var settings = await LoadSettingsAsync();
            if (settings.PiiRetentionDays <= 0)
                return;

            var records = await _manoManoOrderService.GetOrdersForPiiCleanupAsync(DateTime.UtcNow.AddDays(-settings.PiiRetentionDays),
                ManoManoDefaults.PiiCleanupBatchSize);

            if (!records.Any())
                return;

            foreach (var record in records)
            {
                var order = await _orderService.GetOrderByIdAsync(record.OrderId);
                if (order != null)
                {
                    // Both the billing and the shipping address are erased.
                    await EraseAddressPersonalDataAsync(order.BillingAddressId);
                    await EraseAddressPersonalDataAsync(order.ShippingAddressId);
                }

                // The record is stamped even when the store order no longer exists.
                record.PiiDeletedOnUtc = DateTime.UtcNow;
                await _manoManoOrderService.UpdateAsync(record);
            }

            await _logService.LogAsync(null, ManoManoLogType.Info, ManoManoLogLevel.Information,
                $"Personal data deletion: cleared shipping addresses of {records.Count} fulfilled +{settings.PiiRetentionDays} day(s) ManoMano orders.");
        }

        /// <summary>
        /// There are three results. An API failure sets Error and the quota flag. The seller
        /// contract appearing in invalidContracts sets Error for the whole batch. Otherwise, errors
        /// per SKU are collected and Error stays empty. Details are filled in every case.
        /// </summary>
        protected virtual async Task<OfferUpdateOutcome> SendOfferUpdatesAsync(ManoManoAccount account, IList<OfferUpdateItem> items)
        {
            var outcome = new OfferUpdateOutcome();

            var apiResponse = await _manoManoHttpClient.UpdateOffersAsync(account, items);
            outcome.Details = apiResponse.FormatDetails();

            if (!apiResponse.IsSuccess)
            {
                outcome.IsQuotaReached = apiResponse.IsQuotaReached;
                outcome.Error = $"{account.Name}: API output error: {apiResponse.Error}";
                return outcome;
            }

            if (apiResponse.Data?.Content?.InvalidContracts?.Contains(account.SellerContractId) == true)
            {
                outcome.Error = $"{account.Name}: contract {account.SellerContractId} is listed under invalidContracts";
                return outcome;
            }

            var errors = apiResponse.Data?.Content?.Errors ?? new();
            foreach (var contractErrors in errors)
            {
                // Error groups without a contract id apply to this account. Groups for other
                // contracts are ignored.
                if (contractErrors.SellerContractId.HasValue && contractErrors.SellerContractId.Value != account.SellerContractId)
                    continue;

                var offerErrors = contractErrors.Errors ?? new();
                foreach (var error in offerErrors)
                {
                    if (string.IsNullOrWhiteSpace(error.Sku))
                        continue;

                    // The "unchanged offer" code is not treated as a failure.
                    if (string.Equals(error.ApiErrorCode?.Trim(), ManoManoDefaults.UnchangedOfferErrorCode, StringComparison.Ordinal))
                        continue;

                    // The reason looks like "[CODE] message". TryAdd keeps the first error for
                    // each trimmed SKU.
                    var reason = (string.IsNullOrWhiteSpace(error.ApiErrorCode) ? string.Empty : $"[{error.ApiErrorCode.Trim()}] ") + error.Message;
                    outcome.SkuErrors.TryAdd(error.Sku.Trim(), reason.Trim());
                }
            }

            return outcome;
        }

        public virtual async Task<ManoManoRunResult> SyncPriceStockAsync(int? accountId = null, bool waitForRun = false)
        {
            var result = new ManoManoRunResult();

            // A scheduled run waits zero time, so an overlapping run returns IsBusy at once. A
            // manual run waits up to ManualRunWait.
            if (!await _offerUpdateLock.WaitAsync(waitForRun ? ManoManoDefaults.ManualRunWait : TimeSpan.Zero))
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
                var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadPrices || account.UploadStock);

                foreach (var account in accounts)
                {
                    try
                    {
                        // Passing null offers makes the run page through offers and resume where
                        // the previous run stopped. force is false, so only changed values are
                        // sent. At least one update is allowed per account.
                        await RunPriceStockAsync(account, null, result, false, Math.Max(1, settings.PriceStockPerRun));
                    }
                    catch (Exception exception)
                    {
                        // Errors are caught per account, so one failing account does not stop the
                        // others.
                        result.Errors.Add(account.Name + ": " + exception.Message);
                        await _logService.LogAsync(account, ManoManoLogType.PriceStock, ManoManoLogLevel.Error,
                            $"Price/stock upload failed: {account.Name}: {exception.Message}", exception.ToString());
                    }
                }
            }
            finally
            {
                _offerUpdateLock.Release();
            }

            return result;
        }

        public virtual async Task<ManoManoRunResult> SyncPriceStockNowAsync(IList<int> offerIds)
        {
            var result = new ManoManoRunResult();

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var selectedOffers = await _offerService.GetOffersByIdsAsync(offerIds);
            // Only offers that were submitted before and have one of the listed statuses are kept,
            // up to MaxRowsPerAdminRequest.
            var offers = selectedOffers.Where(offer => offer.SubmittedOnUtc.HasValue && offer.Status is ManoManoOfferStatus.Submitted or ManoManoOfferStatus.Online
                or ManoManoOfferStatus.Offline or ManoManoOfferStatus.Error).Take(ManoManoDefaults.MaxRowsPerAdminRequest).ToList();

            // For example, 10 ids with 7 eligible offers gives 3 skipped. Ids that match no offer
            // also count as skipped.
            result.Skipped = offerIds.Count - offers.Count;

            if (!await _offerUpdateLock.WaitAsync(ManoManoDefaults.ManualRunWait))
            {
                result.IsBusy = true;
                return result;
            }

            try
            {
                foreach (var (account, accountOffers) in await GroupByAccountAsync(offers))
                {
                    if (!account.UploadPrices && !account.UploadStock)
                    {
                        result.Errors.Add(account.Name + ": price/stock upload is disabled");
                        continue;
                    }

                    // force is true and maxUpdates equals the number of offers, so every selected
                    // offer with a computable value is sent whatever was uploaded last.
                    await RunPriceStockAsync(account, accountOffers, result, true, accountOffers.Count);
                }
            }
            finally
            {
                // The lock is released even if an account's run throws.
                _offerUpdateLock.Release();
            }

            return result;
        }

        /// <summary>
        /// CarrierMapping holds lines like "key=carrier|url". The first line whose key appears,
        /// ignoring case, in the shipping rate method system name or the shipping method wins. For
        /// example, "ups=UPS" and shipping method "UPS Standard" give ("UPS", null). After that
        /// come the default carrier, then the buyer's carrier, then the built-in default. A
        /// tracking URL comes only from a mapping line.
        /// </summary>
        public static (string carrier, string trackUrl) ResolveCarrier(ManoManoAccount account, Order order, string? buyerCarrier)
        {
            var mapped = (account.CarrierMapping ?? string.Empty).Split(ManoManoDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line =>
                {
                    var separatorIndex = line.IndexOf('=');
                    // This catches a line with no "=" or one that starts with "=" (an empty key).
                    if (separatorIndex <= 0)
                        return (key: null, value: null, url: (string?)null);

                    var mapping = line[(separatorIndex + 1)..];
                    var urlSeparatorIndex = mapping.IndexOf('|');
                    var value = (urlSeparatorIndex >= 0 ? mapping[..urlSeparatorIndex] : mapping).Trim();
                    // The URL is the text after the first "|". An empty URL becomes null.
                    var url = urlSeparatorIndex >= 0 ? mapping[(urlSeparatorIndex + 1)..].Trim() : null;

                    return (key: line[..separatorIndex].Trim(), value, url: string.IsNullOrEmpty(url) ? null : url);
                }).Where(line => !string.IsNullOrEmpty(line.key) && !string.IsNullOrEmpty(line.value))
                .FirstOrDefault(line => (order.ShippingRateComputationMethodSystemName ?? string.Empty).Contains(line.key!, StringComparison.InvariantCultureIgnoreCase)
                    || (order.ShippingMethod ?? string.Empty).Contains(line.key!, StringComparison.InvariantCultureIgnoreCase));

            // With no match, FirstOrDefault returns the default tuple, whose value is null.
            if (!string.IsNullOrEmpty(mapped.value))
                return (mapped.value!, mapped.url);

            if (!string.IsNullOrWhiteSpace(account.DefaultCarrier))
                return (account.DefaultCarrier.Trim(), null);

            if (!string.IsNullOrWhiteSpace(buyerCarrier))
                return (buyerCarrier.Trim(), null);

            return (ManoManoDefaults.DefaultCarrier, null);
        }

        /// <summary>
        /// For example, with MaxAttempts 3, failures one and two set Failed and schedule a retry
        /// after GetRetryDelay(attempts). The third failure sets Abandoned, clears the next attempt
        /// and adds an order note. A MaxAttempts of zero or less acts as 1.
        /// </summary>
        protected virtual async Task FailShipmentAsync(ManoManoOrder record, string error)
        {
            var settings = await LoadSettingsAsync();

            record.ShipmentAttempts++;
            record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

            if (record.ShipmentAttempts >= Math.Max(1, settings.MaxAttempts))
            {
                record.ShipmentStatus = ManoManoShipmentStatus.Abandoned;
                record.NextShipmentAttemptOnUtc = null;
                await AddOrderNoteAsync(record.OrderId,
                    $"ManoMano shipment not sent after {record.ShipmentAttempts} attempts: {error} (order details will be not updated in ManoMano)");
            }
            else
            {
                record.ShipmentStatus = ManoManoShipmentStatus.Failed;
                record.NextShipmentAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(record.ShipmentAttempts));
            }

            await _manoManoOrderService.UpdateAsync(record);
        }

        protected virtual async Task SetShipmentStatusAsync(ManoManoOrder record, IList<ManoManoOrderItem> items)
        {
            // An empty item list counts as not shipped and so gives PartiallySent.
            var shipped = items.Any() && items.All(item => item.QuantitySent >= item.Quantity);

            record.ShipmentStatus = shipped ? ManoManoShipmentStatus.Sent : ManoManoShipmentStatus.PartiallySent;
            if (shipped)
                record.ManoManoStatus = ManoManoDefaults.OrderStatusShipped;

            // Success clears all retry state.
            record.ShipmentAttempts = 0;
            record.NextShipmentAttemptOnUtc = null;
            record.LastError = null;

            await _manoManoOrderService.UpdateAsync(record);
        }
    }
}
