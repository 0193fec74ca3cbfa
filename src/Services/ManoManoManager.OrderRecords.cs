/*
 * Links ManoMano orders to store data. FindOrderItemProductAsync turns an order line into a store
 * product through a chain of lookups, and may create a placeholder product. SaveOrderRecordAsync
 * writes the ManoManoOrder row that tracks an import. UpdateImportedOrderAsync applies later
 * marketplace status changes to an order that is already imported. It adds order notes, marks the
 * order shipped or tries to cancel it, and always saves the tracking row before the store order.
 * Persistence and logging go through the injected services that the partial class shares.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    /// <summary>
    /// Lookups run in this order: the offer by seller SKU, then the product by seller SKU, then an
    /// existing placeholder SKU, then the account's UnknownProductBehaviour. The result is (null,
    /// null) only in the SkipOrder case. A combination is returned only by the offer path or by
    /// FindProductBySellerSkuAsync.
    /// </summary>
    protected virtual async Task<(Product Product, ProductAttributeCombination Combination)> FindOrderItemProductAsync(
        ManoManoAccount account,
        OrderProductDto line,
        decimal unitPrice)
    {
        // A missing SKU becomes an empty string, so every later lookup and the placeholder SKU use
        // "" rather than null.
        var sellerSku = line.SellerSku?.Trim() ?? string.Empty;
        var offer = await _offerService.GetOfferByReferenceAsync(account.Id, sellerSku);
        if (offer is not null)
        {
            var offerProduct = await _productService.GetProductByIdAsync(offer.ProductId);
            if (IsValidOrderProduct(offerProduct))
            {
                // A CombinationId of zero or less means the offer targets the base product, so no
                // combination is loaded.
                var offerCombination = offer.CombinationId > 0
                    ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(offer.CombinationId)
                    : null;

                return (offerProduct, offerCombination);
            }
        }

        // This is reached when there is no offer or when the offer's product fails
        // IsValidOrderProduct.
        var (product, combination) = await FindProductBySellerSkuAsync(account, sellerSku);
        if (IsValidOrderProduct(product))
            return (product, combination);

        // The placeholder SKU is the prefix plus the seller SKU. A placeholder created by an
        // earlier import of the same SKU is found here and reused instead of being created again.
        var unknownSku = $"{ManoManoDefaults.UnknownProductSkuPrefix}{sellerSku}";
        var unknownProduct = await _productService.GetProductBySkuAsync(unknownSku);
        if (IsValidOrderProduct(unknownProduct))
            return (unknownProduct, null);

        switch (account.UnknownProductBehaviour)
        {
            case UnknownProductBehaviour.UseOneVirtualProduct:
                // All unknown lines share a single product with the fixed virtual SKU. It is
                // created with price zero the first time it is needed.
                var virtualProduct = await _productService.GetProductBySkuAsync(ManoManoDefaults.VirtualProductSku);
                if (IsValidOrderProduct(virtualProduct))
                    return (virtualProduct, null);

                virtualProduct = CreateUnpublishedProduct(
                    ManoManoDefaults.VirtualProductSku,
                    ManoManoDefaults.VirtualProductName,
                    decimal.Zero);

                await _productService.InsertProductAsync(virtualProduct);

                return (virtualProduct, null);

            case UnknownProductBehaviour.SkipOrder:
                return (null, null);

            default:
                // Title is preferred over ProductTitle. If both are blank, the name becomes
                // "ManoMano SKU " plus the SKU, trimmed, so an empty SKU gives "ManoMano SKU". The
                // line's unit price becomes the placeholder's price.
                var productName = line.Title ?? line.ProductTitle;
                var name = string.IsNullOrWhiteSpace(productName)
                    ? ("ManoMano SKU " + sellerSku).Trim()
                    : productName.Trim();

                unknownProduct = CreateUnpublishedProduct(unknownSku, name, unitPrice);

                await _productService.InsertProductAsync(unknownProduct);

                // The warning is written after the insert so that it can carry the new
                // placeholder's product id.
                await _logService.LogAsync(account, ManoManoLogType.Order, ManoManoLogLevel.Warning,
                    $"ManoMano seller SKU {sellerSku} is unknown. Using placeholder product {name}.",
                    null,
                    0,
                    unknownProduct.Id,
                    sellerSku);

                return (unknownProduct, null);
        }
    }

    /// <summary>
    /// A null record creates a new row keyed by account and trimmed order reference. CreatedOnUtc
    /// is set only at creation, and every other listed field is overwritten on each call.
    /// </summary>
    protected virtual async Task<ManoManoOrder> SaveOrderRecordAsync(
        ManoManoAccount account,
        ManoManoOrder record,
        OrderDto data,
        ManoManoOrderImportStatus importStatus,
        int orderId,
        ManoManoShipmentStatus shipmentStatus,
        string error = null)
    {
        var now = DateTime.UtcNow;
        // This is captured before the ??= below, because record is never null after it.
        var isNew = record is null;

        record ??= new ManoManoOrder
        {
            AccountId = account.Id,
            OrderReference = data.OrderReference.Trim(),
            CreatedOnUtc = now
        };

        record.StoreId = account.StoreId;
        record.OrderId = orderId;
        record.Platform = GetPlatform(account).Code;
        // The normalized status is cut to 30 characters before storing.
        record.ManoManoStatus = CommonHelper.EnsureMaximumLength(NormalizeStatus(data.Status), 30);
        record.IsMmf = data.IsMmf;
        // The VAT block's B2B flag wins when it is present. Otherwise only IsProfessional == true
        // counts. For example, Vat null with IsProfessional null gives false.
        record.IsB2b = data.Vat?.IsB2b ?? data.IsProfessional == true;
        // A missing or unparseable date keeps the stored value, so a partial payload does not
        // erase known dates.
        record.OrderPlacedUtc = ParseDate(data.CreatedAt) ?? record.OrderPlacedUtc;
        record.StatusUpdatedUtc = ParseDate(data.StatusUpdatedAt) ?? record.StatusUpdatedUtc;
        record.ImportStatus = importStatus;
        record.ShipmentStatus = shipmentStatus;
        // A null error clears LastError.
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.LastSeenOnUtc = now;
        record.UpdatedOnUtc = now;

        if (isNew)
            await _manoManoOrderService.InsertAsync(record);
        else
            await _manoManoOrderService.UpdateAsync(record);

        return record;
    }

    protected virtual async Task UpdateImportedOrderAsync(
        ManoManoAccount account,
        ManoManoOrder record,
        OrderDto data,
        bool seenInList)
    {
        // The early UpdateAsync below persists this even when the status is unchanged.
        if (seenInList)
            record.LastSeenOnUtc = DateTime.UtcNow;

        var newStatus = NormalizeStatus(data.Status);
        var newStatusUpdatedUtc = ParseDate(data.StatusUpdatedAt);
        var previousStatus = record.ManoManoStatus ?? string.Empty;

        // && binds tighter than ||, so the record is only saved when either of two things holds.
        // The first: the status is the same (ignoring case) and the incoming timestamp is missing
        // or not newer. The second: the incoming status is pending but AcceptedOnUtc is already
        // set, which ignores a step backwards. For example, stored preparation at 10:00 and
        // incoming preparation at 09:00 exits here, but incoming preparation at 11:00 continues.
        if (string.Equals(previousStatus, newStatus, StringComparison.InvariantCultureIgnoreCase)
            && (!newStatusUpdatedUtc.HasValue
                || record.StatusUpdatedUtc.HasValue
                && record.StatusUpdatedUtc.Value >= newStatusUpdatedUtc.Value)
            || (newStatus == ManoManoDefaults.OrderStatusPending
                && record.AcceptedOnUtc.HasValue))
        {
            await _manoManoOrderService.UpdateAsync(record);
            return;
        }

        record.ManoManoStatus = CommonHelper.EnsureMaximumLength(newStatus, 30);
        record.StatusUpdatedUtc = newStatusUpdatedUtc ?? record.StatusUpdatedUtc;

        // Without a live store order, no shipment can be needed. The new status is still stored.
        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        if (order is null || order.Deleted)
        {
            record.ShipmentStatus = ManoManoShipmentStatus.NotRequired;

            await _manoManoOrderService.UpdateAsync(record);

            return;
        }

        // The status is the same but the timestamp is newer. Only the timestamp changes, so no
        // note is added.
        if (string.Equals(previousStatus, newStatus, StringComparison.InvariantCultureIgnoreCase))
        {
            await _manoManoOrderService.UpdateAsync(record);
            return;
        }

        await AddOrderNoteAsync(order.Id, $"ManoMano status updated from {previousStatus} to {newStatus}.");

        var orderChanged = false;
        var orderItems = await _manoManoOrderService.GetItemsAsync(record.Id);
        var sentByPlugin = orderItems.Any(item => item.QuantitySent > 0);

        // This is true when the store has shipped at least part of the order.
        var shippedOrCancelled = order.ShippingStatus is ShippingStatus.PartiallyShipped or ShippingStatus.Shipped or ShippingStatus.Delivered;

        if (newStatus == ManoManoDefaults.OrderStatusPreparation)
        {
            // AcceptedOnUtc is set only once. The check at the top of this method uses it to
            // ignore later pending statuses.
            if (record.AcceptedOnUtc is null)
            {
                record.AcceptedOnUtc = DateTime.UtcNow;
                await AddOrderNoteAsync(order.Id, "ManoMano order is being prepared.");
            }
        }
        else if (newStatus == ManoManoDefaults.OrderStatusShipped)
        {
            record.AcceptedOnUtc = record.AcceptedOnUtc ?? DateTime.UtcNow;

            // A cancelled order, or one already shipped or delivered, is left unchanged. Otherwise
            // the store order becomes shipped and complete, and orderChanged defers its save to
            // the end of the method.
            if (order.OrderStatus != OrderStatus.Cancelled
                && order.ShippingStatus is not (ShippingStatus.Shipped or ShippingStatus.Delivered))
            {
                order.ShippingStatus = ShippingStatus.Shipped;
                order.OrderStatus = OrderStatus.Complete;

                orderChanged = true;

                await AddOrderNoteAsync(order.Id, "ManoMano order has been shipped.");
            }

            // If the plugin sent any quantity, the shipment counts as done by the plugin.
            // Otherwise ManoMano shipped it and no shipment upload is needed.
            record.ShipmentStatus = sentByPlugin ? ManoManoShipmentStatus.ShippedByPlugin : ManoManoShipmentStatus.NotRequired;
        }
        else if (IsCancelledStatus(newStatus))
        {
            // A cancel is attempted only when nothing has shipped in the store, nothing was sent
            // by the plugin, and the previous ManoMano status was not shipped. The record is saved
            // first so that NotRequired sticks even if the cancel fails.
            if (!shippedOrCancelled && !sentByPlugin && previousStatus != ManoManoDefaults.OrderStatusShipped)
            {
                record.ShipmentStatus = ManoManoShipmentStatus.NotRequired;

                await _manoManoOrderService.UpdateAsync(record);

                if (order.OrderStatus != OrderStatus.Cancelled)
                {
                    try
                    {
                        // A refusal is thrown into the catch so that a refusal and a failure both
                        // end in the same note and warning. Nothing is rethrown.
                        if (!_orderProcessingService.CanCancelOrder(order))
                            throw new NopException($"Order cannot be cancelled from status {order.OrderStatus}");
                        await _orderProcessingService.CancelOrderAsync(order, true);
                        await AddOrderNoteAsync(order.Id, $"ManoMano cancelled the order. Status {newStatus}.");
                        await _logService.LogAsync(account, ManoManoLogType.Order, ManoManoLogLevel.Information,
                            $"Transition {record.OrderReference} cancelled (ManoMano {newStatus}), order {order.CustomOrderNumber}.",
                            orderId: order.Id,
                            reference: record.OrderReference);
                    }
                    catch (Exception exception)
                    {
                        await AddOrderNoteAsync(order.Id, $"ManoMano asked for cancellation, but nopCommerce refused it. Status {newStatus}: {exception.Message}");
                        await _logService.LogAsync(account, ManoManoLogType.Order, ManoManoLogLevel.Warning,
                            $"Transition {record.OrderReference} not cancelled (ManoMano {newStatus}), order {order.CustomOrderNumber}. {exception.Message}",
                            exception.ToString(),
                            order.Id,
                            reference: record.OrderReference);
                    }
                }
            }
            else
            {
                await AddOrderNoteAsync(order.Id, $"ManoMano cancellation status received ({newStatus}), but the order is not cancellable in nopCommerce.");
                await _logService.LogAsync(account, ManoManoLogType.Order, ManoManoLogLevel.Warning,
                    $"ManoMano cancellation status received ({newStatus}), but the order is not cancellable in nopCommerce. {record.OrderReference} order {order.CustomOrderNumber}.",
                    orderId: order.Id,
                    reference: record.OrderReference);
            }
        }

        // The record is saved before the store order, then one summary entry is logged for every
        // status change that reaches this point.
        await _manoManoOrderService.UpdateAsync(record);

        if (orderChanged)
            await _orderService.UpdateOrderAsync(order);

        await _logService.LogAsync(account, ManoManoLogType.Order, ManoManoLogLevel.Information,
            $"Status changed for {record.OrderReference} from {previousStatus} to {newStatus}, order {order.CustomOrderNumber}, order status {order.OrderStatus}, payment {order.PaymentStatus}, shipping {order.ShippingStatus}",
            orderId: order.Id,
            reference: record.OrderReference);
    }
}
