/*
 * Builds, applies and schedules shipment uploads to ManoMano. PrepareShippingsAsync turns each
 * shipped store shipment not yet marked sent into one shipping request, limited to the marketplace
 * quantities still owed, and ApplyShippingSentAsync, called once ManoMano accepts a request, adds
 * those quantities to the items, marks the shipment sent and writes an order note and a log entry.
 * QueueShipmentAsync re-opens a record when a store shipment gets a shipped date, and
 * SendShipmentsAsync hands each uploading account's due records to ShipRecordsAsync under the
 * shared shipment lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    protected virtual async Task<IList<PreparedShipping>> PrepareShippingsAsync(ManoManoAccount account,
        ManoManoOrder record, Order order, IList<ManoManoOrderItem> items)
    {
        var prepared = new List<PreparedShipping>();

        // Keyed by store order item id; items without a link are ignored, and when several items
        // point at the same order line only the first is used.
        var itemsByOrderItem = items
            .Where(item => item.OrderItemId > 0)
            .GroupBy(item => item.OrderItemId)
            .ToDictionary(group => group.Key, group => group.First());

        // Units already claimed by earlier shipments in this call, per marketplace item id, so two
        // packages of one line cannot both claim the units still owed.
        var reserved = new Dictionary<int, int>();

        // Only shipped shipments are read, lowest id first, so earlier packages claim quantities
        // first.
        var shipments = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
            .Where(shipment => shipment.ShippedDateUtc.HasValue).OrderBy(shipment => shipment.Id).ToList();

        foreach (var shipment in shipments)
        {
            // The marker holds the send date, so any non-empty value means the shipment was
            // already handled.
            if (!string.IsNullOrEmpty(
                    await _genericAttributeService.GetAttributeAsync<string>(shipment,
                        ManoManoDefaults.ShipmentSentAttribute)))
                continue;

            var tracking = shipment.TrackingNumber?.Trim();

            // An untracked shipment is left unmarked so it is read again on a later run.
            if (string.IsNullOrEmpty(tracking))
            {
                await _logService.LogAsync(account, ManoManoLogType.Shipment, ManoManoLogLevel.Warning,
                    $"Shipment #{shipment.Id} of order #{order.CustomOrderNumber} has no tracking number yet. It will be retried on the next run.",
                    null, order.Id, 0, record.OrderReference);

                continue;
            }

            var packageItems = new List<(ManoManoOrderItem Item, int Quantity)>();

            foreach (var shipmentItem in await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id))
            {
                if (!itemsByOrderItem.TryGetValue(shipmentItem.OrderItemId, out var orderItem) ||
                    string.IsNullOrEmpty(orderItem.SellerSku))
                    continue;

                // Example: ordered 5, sent 2 and 2 reserved by an earlier package leaves 1, so a
                // shipment line of 3 sends only 1; at 0 or less the line is skipped.
                var remaining = orderItem.Quantity - orderItem.QuantitySent - reserved.GetValueOrDefault(orderItem.Id);

                var quantity = Math.Min(shipmentItem.Quantity, remaining);

                if (quantity <= 0)
                    continue;

                packageItems.Add((orderItem, quantity));
                reserved[orderItem.Id] = reserved.GetValueOrDefault(orderItem.Id) + quantity;
            }

            if (!packageItems.Any())
            {
                // A package owing nothing is still marked, so it is not read again on each run.
                await _genericAttributeService.SaveAttributeAsync(shipment, ManoManoDefaults.ShipmentSentAttribute,
                    DateTime.UtcNow.ToString(ManoManoDefaults.DateFormat, CultureInfo.InvariantCulture));

                await _logService.LogAsync(account, ManoManoLogType.Shipment, ManoManoLogLevel.Warning,
                    $"Shipment #{shipment.Id} of order #{order.CustomOrderNumber} contains no marketplace items. It has been ignored.",
                    null, order.Id, 0, record.OrderReference);

                continue;
            }

            // The first non-blank carrier among the package items is passed on, along with the
            // account and order, to pick the carrier name and tracking URL template.
            var (carrier, trackingUrl) = ResolveCarrier(account, order,
                packageItems.Select(item => item.Item.Carrier).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)));

            // The template's placeholder is replaced, ignoring case, by the URL-escaped tracking
            // number; no template gives no URL.
            var request = new ShippingRequest
            {
                Carrier = carrier,
                OrderReference = record.OrderReference,
                SellerContractId = account.SellerContractId,
                TrackingNumber = tracking,
                TrackingUrl = string.IsNullOrEmpty(trackingUrl)
                    ? null
                    : trackingUrl.Replace(ManoManoDefaults.TrackingPlaceholder, Uri.EscapeDataString(tracking),
                        StringComparison.InvariantCultureIgnoreCase),
                Products = packageItems.Select(item => new ShippingProduct
                {
                    SellerSku = item.Item.SellerSku,
                    Quantity = item.Quantity
                }).ToList()
            };

            prepared.Add(new PreparedShipping(record, order, shipment, packageItems, request));
        }

        return prepared;
    }

    protected virtual async Task ApplyShippingSentAsync(ManoManoAccount account, PreparedShipping shipping,
        string details, bool alreadyShipped)
    {
        foreach (var (item, quantity) in shipping.Items)
        {
            // Raising QuantitySent lowers what later preparations treat as still owed for this
            // item.
            item.QuantitySent += quantity;

            await _manoManoOrderService.UpdateItemAsync(item);
        }

        // Marking the shipment keeps PrepareShippingsAsync from sending it again.
        await _genericAttributeService.SaveAttributeAsync(shipping.Shipment,
            ManoManoDefaults.ShipmentSentAttribute,
            DateTime.UtcNow.ToString(ManoManoDefaults.DateFormat, CultureInfo.InvariantCulture));

        // Trim removes surrounding whitespace only.
        var transport = (shipping.Request.Carrier + ", Tracking number: " + shipping.Request.TrackingNumber).Trim();

        await AddOrderNoteAsync(shipping.Order.Id,
            alreadyShipped
                ? $"ManoMano: shipment #{shipping.Shipment.Id} has been confirmed to ManoMano ({transport})."
                : $"ManoMano: shipment #{shipping.Shipment.Id} has been sent to ManoMano ({transport}).");

        await _logService.LogAsync(account, ManoManoLogType.Shipment,
            alreadyShipped ? ManoManoLogLevel.Warning : ManoManoLogLevel.Info,
            alreadyShipped
                ? $"Shipment #{shipping.Shipment.Id} of order {shipping.Order.CustomOrderNumber} was already confirmed to ManoMano. No new shipment has been created."
                : $"Shipment #{shipping.Shipment.Id} of order {shipping.Order.CustomOrderNumber} has been sent to ManoMano ({transport} / {shipping.Items.Sum(item => item.Quantity)} unit(s)).",
            details, shipping.Order.Id, 0, shipping.Record.OrderReference);
    }

    public virtual async Task QueueShipmentAsync(Shipment shipment)
    {
        // A shipment without a shipped date is never queued.
        if (shipment?.ShippedDateUtc == null)
            return;

        var record = await _manoManoOrderService.GetByOrderIdAsync(shipment.OrderId);

        // Records with status None or already Sent are left unchanged.
        if (record == null || record.ShipmentStatus == ManoManoShipmentStatus.None ||
            record.ShipmentStatus == ManoManoShipmentStatus.Sent)
            return;

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);

        if (account == null || !account.UploadShipments)
            return;

        // Re-opens the record as Pending and clears the retry count and back-off date.
        record.ShipmentStatus = ManoManoShipmentStatus.Pending;
        record.ShipmentAttempts = 0;
        record.NextShipmentAttemptOnUtc = null;

        await _manoManoOrderService.UpdateAsync(record);
    }

    public virtual async Task<ManoManoRunResult> SendShipmentsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new ManoManoRunResult();

        // A scheduled run gives up at once when another shipment run holds the lock, while a
        // manual run waits up to ManualRunWait; either way IsBusy is reported.
        if (!await _shipmentLock.WaitAsync(waitForRun ? ManoManoDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // The license is checked inside the try block, so the finally block releases the lock
            // on this early return as well.
            var licenseError = await CheckLicenseAsync();

            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadShipments);

            foreach (var account in accounts)
            {
                try
                {
                    // At most ShipmentBatchSize records per account are taken in one run.
                    var records =
                        await _manoManoOrderService.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow,
                            ManoManoDefaults.ShipmentBatchSize);

                    // The halted flag from ShipRecordsAsync is not read, so the loop still goes on
                    // to the next account.
                    if (records.Any())
                        await ShipRecordsAsync(account, records, result);
                }
                catch (Exception exception)
                {
                    // A failure in one account is recorded and logged, and the next account is
                    // still processed.
                    result.Errors.Add(account.Name + ": " + exception.Message);

                    await _logService.LogAsync(account, ManoManoLogType.Shipment, ManoManoLogLevel.Error,
                        $"Error while sending shipments of {account.Name} account to ManoMano: {exception.Message}",
                        exception.ToString());
                }
            }
        }
        finally
        {
            _shipmentLock.Release();
        }

        return result;
    }
}
