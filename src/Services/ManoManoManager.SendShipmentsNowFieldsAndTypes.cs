using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    /// <summary>
    /// Manually send the selected shipment records right away, bypassing the
    /// processing schedule.
    /// </summary>
    /// <param name="recordIds">Identifiers of ManoManoOrder records</param>
    /// <returns>Result of the run</returns>
    public virtual async Task<ManoManoRunResult> SendShipmentsNowAsync(IList<int> recordIds)
    {
        var result = new ManoManoRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);

            return result;
        }

        var records = (await _manoManoOrderService.GetByIdsAsync(recordIds))
            .Where(record => record.OrderId > 0 && record.ShipmentStatus != ManoManoShipmentStatus.Shipped)
            .Take(ManoManoDefaults.MaxRowsPerAdminRequest)
            .ToList();
        result.Skipped = recordIds.Count - records.Count;
        if (!await _shipmentLock.WaitAsync(ManoManoDefaults.ManualRunWait))
        {
            result.IsBusy = true;

            return result;
        }

        try
        {
            var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);
            foreach (var group in records.GroupBy(record => record.AccountId))
            {
                if (!accounts.TryGetValue(group.Key, out var account))
                {
                    result.Skipped += group.Count();

                    continue;
                }

                var accountRecords = group.ToList();
                //a manual send is not limited by the attempt cap
                foreach (var record in accountRecords)
                    record.ShipmentAttempts = 0;

                try
                {
                    await ShipRecordsAsync(account, accountRecords, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, ManoManoLogType.Shipment, ManoManoLogLevel.Error,
                        $"Shipment tracking failed: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _shipmentLock.Release();
        }

        return result;
    }

    #region Fields

    private static readonly SemaphoreSlim _runLock = new(1, 1);

    //serializes the offer updates so two concurrent updates never send the same
    //delta or push an account above its quota
    private static readonly SemaphoreSlim _offerUpdateLock = new(1, 1);

    private static readonly SemaphoreSlim _orderLock = new(1, 1);

    //finer lock over the shipment dispatch: a manual send waits only while a run
    //is busy (briefly, bounded) instead of failing fast
    private static readonly SemaphoreSlim _shipmentLock = new(1, 1);

    private static readonly ConcurrentDictionary<int, DateTime> _priceWarningDates = new();

    private static readonly ConcurrentDictionary<int, int> _priceStockResumeOfferIds = new();

    #endregion

    #region Utilities

    /// <summary>
    /// Builds a combination's bare identifier:
    /// "pid{productId}" or "pid{productId}cid{combinationId}".
    /// </summary>
    internal static string ComposeUniqueId(ManoManoOffer offer)
    {
        return $"pid{offer.ProductId}" + (offer.CombinationId > 0 ? $"cid{offer.CombinationId}" : string.Empty);
    }

    /// <summary>
    /// Erases the personal data held on an order address copy (billing or shipping), keeping the country.
    /// </summary>
    private async Task EraseAddressPersonalDataAsync(int? addressId)
    {
        var address = addressId > 0 ? await _addressService.GetAddressByIdAsync(addressId.Value) : null;
        if (address is null)
            return;

        address.FirstName = ManoManoDefaults.PiiRemovedText;
        address.LastName = ManoManoDefaults.PiiRemovedText;
        address.Address1 = ManoManoDefaults.PiiRemovedText;
        address.Address2 = null;
        address.Company = null;
        address.PhoneNumber = null;
        address.FaxNumber = null;
        await _addressService.UpdateAddressAsync(address);
    }

    protected record PreparedOffer(
        ManoManoOffer Offer,
        OfferRequest Request,
        string Hash,
        bool IsNew);

    /// <summary>
    /// Outcome of a product offer update.
    /// </summary>
    protected class OfferUpdateOutcome
    {
        /// <summary>
        /// Human-readable error, if any.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// True when the account's parallel offer quota is reached.
        /// </summary>
        public bool IsQuotaReached { get; set; }

        /// <summary>
        /// Per-SKU errors keyed by the regenerated SKU.
        /// </summary>
        public Dictionary<string, string> SkuErrors { get; } = new(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Extra operational detail for the log (e.g. the updated SKU list).
        /// </summary>
        public string Details { get; set; }
    }

    protected record PreparedShipping(
        ManoManoOrder Record,
        Order Order,
        Shipment Shipment,
        IList<(ManoManoOrderItem Item, int Quantity)> Items,
        ShippingRequest Request);

    #endregion
}
