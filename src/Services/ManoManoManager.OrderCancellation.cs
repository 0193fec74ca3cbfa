/*
 * Propagates a nopCommerce order update to ManoMano by closing the linked marketplace order.
 * OrderUpdatedAsync loads the stored ManoMano order record and marks it as needing no shipment. It
 * then passes a chain of early exits: already cancelled, already shipped, account unable to sync,
 * and licence error. If none applies, it sends either a refusal or a full refund through the HTTP
 * client. The outcome goes back onto the same record (LastError or the refunding status), into an
 * order note and into the plugin log. The refuse-or-refund choice depends on AcceptedOnUtc, which
 * the import path sets.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Plugin.Misc.JalmeZa.Core.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services
{
    /// <summary>
    /// Represents ManoMano manager implementation
    /// </summary>
    public partial class ManoManoManager
    {
        #region Order methods

        /// <summary>
        /// Reacts to an order update: closes the related ManoMano order unless it is already cancelled.
        /// An order ManoMano has not accepted yet and that is still pending is refused (<c>POST /v1/orders/refusals</c>),
        /// any other one is refunded in full (<c>POST /v1/refunds</c>). Shipped orders and accounts that do not
        /// synchronise cancellations only get an order note.
        /// </summary>
        /// <param name="order">Order</param>
        public async Task OrderUpdatedAsync(Order order)
        {
            // Orders with no ManoMano record are not marketplace orders and are left untouched.
            var record = await _manoManoOrderService.GetByOrderIdAsync(order.Id);
            if (record is null)
                return;

            // This is saved before any other check, so the order stops waiting for shipment even
            // when a later branch returns early or the ManoMano call fails.
            record.ShipmentStatus = ManoManoShipmentStatus.NotRequired;
            await _manoManoOrderService.UpdateAsync(record);

            // Skipping orders already in a cancelled status avoids sending a second refusal or
            // refund for the same reference.
            if (IsCancelledStatus(record.ManoManoStatus))
                return;

            var account = await _accountService.GetAccountByIdAsync(record.AccountId);
            var items = await _manoManoOrderService.GetItemsAsync(record.Id);

            //already shipped orders are not cancelled at ManoMano
            if (items.Any(item => item.QuantitySent > 0)
                || NormalizeStatus(record.ManoManoStatus) == ManoManoDefaults.OrderStatusShipped)
            {
                // An order counts as shipped if any item has QuantitySent above zero or its
                // normalized status is shipped. Such orders only get a note and a debug log, and
                // nothing is sent to ManoMano.
                await AddOrderNoteAsync(order.Id, string.Concat("Commande ManoMano ", record.OrderReference,
                    " deja expediee, non annulee chez ManoMano."));

                await _logService.LogAsync(account, ManoManoLogType.OrderCancel, ManoManoLogLevel.Debug,
                    $"Commande {order.CustomOrderNumber} annulee, commande ManoMano {record.OrderReference} deja expediee et non annulee chez ManoMano.",
                    orderId: order.Id, reference: record.OrderReference);

                return;
            }

            // A missing account, a disabled CancelOnManoMano flag or missing credentials all take
            // this note-only path. The null check also guards the account dereferences further
            // down.
            if (account is null || !account.CancelOnManoMano || !ManoManoAccountService.HasCredentials(account))
            {
                await AddOrderNoteAsync(order.Id, string.Concat("Commande ManoMano ", record.OrderReference,
                    " non annulee chez ManoMano. Synchronisation ou prise en charge des commandes chez ManoMano desactivee pour le compte associe."));

                await _logService.LogAsync(account, ManoManoLogType.OrderCancel, ManoManoLogLevel.Debug,
                    $"Commande {order.CustomOrderNumber} annulee, commande ManoMano {record.OrderReference} non annulee (synchronisation ManoMano desactivee).",
                    orderId: order.Id, reference: record.OrderReference);

                return;
            }

            // A non-empty string from CheckLicenseAsync is used as the error text. It goes into an
            // order note only: nothing is logged and the record keeps its status.
            if (await CheckLicenseAsync() is { Length: > 0 } licenseError)
            {
                await AddOrderNoteAsync(order.Id, $"Annulation de la commande ManoMano impossible &#8211; {licenseError} &#8211; commande {record.OrderReference}.");
                return;
            }

            // Refusal is chosen only when the order was never accepted and is still pending.
            // ImportOrderAsync sets AcceptedOnUtc for orders in preparation or already paid, so
            // those always go to the refund call instead.
            var refuse = record.AcceptedOnUtc is null && NormalizeStatus(record.ManoManoStatus) == ManoManoDefaults.OrderStatusPending;
            var response = refuse
                ? await _manoManoHttpClient.RefuseOrdersAsync(account, [record.OrderReference])
                : await _manoManoHttpClient.RefundOrdersAsync(account, [new RefundRequest
                {
                    // The refund covers every stored item that has a SellerSku, at its full
                    // ordered quantity, with shipping fees refunded. Items without a SKU are left
                    // out of the product list.
                    OrderReference = record.OrderReference,
                    SellerContractId = account.SellerContractId,
                    Products = items
                        .Where(item => !string.IsNullOrEmpty(item.SellerSku))
                        .Select(item => new ShippingProduct
                        {
                            SellerSku = item.SellerSku,
                            Quantity = item.Quantity
                        })
                        .ToList(),
                    RefundReason = ManoManoDefaults.RefundReasonNoStock,
                    RefundShippingFees = true
                }]);

            // This label is reused in the failure note, the error log and the success log.
            var action = refuse ? "prise en charge refusee" : "remboursement demande";
            // The calls are bulk endpoints. A failed HTTP call yields response.Error, while a
            // successful one can still carry a per-order ErrorMessage, found by matching the
            // reference. A success with no matching entry gives null and is treated as success.
            var bulkError = response.IsSuccess
                ? response.Data?.Content?.FirstOrDefault(item => item.OrderReference == record.OrderReference)?.ErrorMessage
                : response.Error;

            if (!string.IsNullOrEmpty(bulkError))
            {
                // The error text is cut to 4000 characters before being stored on the record.
                record.LastError = CommonHelper.EnsureMaximumLength(
                    $"L'annulation cote ManoMano de la commande a echoue &#8211; {action} &#8211; {bulkError}", 4000);

                await _manoManoOrderService.UpdateAsync(record);
                await AddOrderNoteAsync(order.Id, $"L'annulation cote ManoMano de la commande a echoue &#8211; {action} &#8211; {bulkError}.");

                await _logService.LogAsync(account, ManoManoLogType.OrderCancel, ManoManoLogLevel.Error,
                    $"Annulation de la commande {record.OrderReference} {action} en erreur &#8211; {bulkError}",
                    response.FormatDetails(), order.Id, reference: record.OrderReference);

                return;
            }

            // Both the refusal and the refund leave the record in the refunding status.
            record.ManoManoStatus = ManoManoDefaults.OrderStatusRefunding;
            await _manoManoOrderService.UpdateAsync(record);

            await AddOrderNoteAsync(order.Id, refuse
                ? "Commande annulee &#8211; prise en charge de la commande refusee aupres de ManoMano."
                : string.Concat("Commande annulee &#8211; demande de remboursement executee aupres de ManoMano, motif ", ManoManoDefaults.RefundReasonNoStock, "."));

            // The success log keeps the formatted response details next to the order id and
            // reference.
            await _logService.LogAsync(account, ManoManoLogType.OrderCancel, ManoManoLogLevel.Info,
                $"Commande {order.CustomOrderNumber} annulee, commande ManoMano {record.OrderReference} &#8211; {action}.",
                response.FormatDetails(), order.Id, reference: record.OrderReference);
        }

        #endregion
    }
}
