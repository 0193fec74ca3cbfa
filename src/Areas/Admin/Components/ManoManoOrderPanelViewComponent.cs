/*
 * Renders a ManoMano panel inside the admin order details page for orders that have a linked
 * ManoMano record. The invoke method returns empty content for other widget zones, unsaved orders,
 * users without the view permission and orders with no ManoMano record. Otherwise it loads the
 * account, the order lines and the log count. It converts stored UTC timestamps to the current
 * user's time, localizes the import and shipment statuses, and decides whether the accept and
 * send-shipment actions are offered. A per-customer generic attribute tells the view whether the
 * block starts hidden.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Components
{
    public class ManoManoOrderPanelViewComponent : NopViewComponent
    {
        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly ILocalizationService _localizationService;
        protected readonly IPermissionService _permissionService;
        protected readonly IWorkContext _workContext;
        protected readonly ManoManoAccountService _accountService;
        protected readonly ManoManoLogService _logService;
        protected readonly ManoManoOrderService _manoManoOrderService;

        public ManoManoOrderPanelViewComponent(
            IDateTimeHelper dateTimeHelper,
            IGenericAttributeService genericAttributeService,
            ILocalizationService localizationService,
            IPermissionService permissionService,
            IWorkContext workContext,
            ManoManoAccountService accountService,
            ManoManoLogService logService,
            ManoManoOrderService manoManoOrderService)
        {
            _dateTimeHelper = dateTimeHelper;
            _genericAttributeService = genericAttributeService;
            _localizationService = localizationService;
            _permissionService = permissionService;
            _workContext = workContext;
            _accountService = accountService;
            _logService = logService;
            _manoManoOrderService = manoManoOrderService;
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            // The widget is registered for more zones than it serves, so anything other than the
            // order details block, or data that is not an OrderModel, yields empty content. An Id
            // of 0 means there is no stored order to match against.
            if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) || additionalData is not OrderModel model || model.Id == 0)
                return Content(string.Empty);

            // A missing view permission hides the panel silently rather than raising an error.
            if (!await _permissionService.AuthorizeAsync("Marketplace.ManoMano.Orders.View"))
                return Content(string.Empty);

            // Looks up the ManoMano record by the store's order Id. Null means this order did not
            // come through ManoMano.
            var order = await _manoManoOrderService.GetByOrderIdAsync(model.Id);
            if (order == null)
                return Content(string.Empty);

            // The account can be null. In that case AccountName stays null and both CanAccept and
            // CanSendShipments end up false.
            var account = await _accountService.GetAccountByIdAsync(order.AccountId);
            var items = await _manoManoOrderService.GetItemsAsync(order.Id);
            // This one accept permission gates both the accept action and the send-shipments
            // action.
            var canAccept = await _permissionService.AuthorizeAsync("Marketplace.ManoMano.Orders.Accept");
            // The status is normalized before the set lookup: null becomes empty, whitespace is
            // trimmed and letters are upper-cased, so " shipped " is compared as "SHIPPED".
            var isCancelled = ManoManoDefaults.CancelledStatuses.Contains((order.ManoManoStatus ?? string.Empty).Trim().ToUpperInvariant());

            // NextShipmentAttemptOn is shown only while shipment status is Failed and a retry time
            // exists. CanAccept requires the permission, a known account, a positive linked
            // OrderId, no AcceptedOnUtc yet and a non-cancelled status. CanSendShipments requires
            // the permission, an account with UploadShipments enabled and a shipment status other
            // than NotApplicable.
            var panel = new OrderPanelModel
            {
                Id = order.Id,
                OrderId = order.OrderId,
                AccountName = account == null ? null : ManoManoModelFactory.GetAccountDisplayName(account),
                OrderReference = order.OrderReference,
                Platform = order.Platform,
                ManoManoStatus = order.ManoManoStatus,
                OrderPlaced = order.OrderPlacedUtc is null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(order.OrderPlacedUtc.Value, DateTimeKind.Utc),
                AcceptedOn = order.AcceptedOnUtc is null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(order.AcceptedOnUtc.Value, DateTimeKind.Utc),
                AcceptAttempts = order.AcceptAttempts,
                IsMmf = order.IsMmf,
                IsB2b = order.IsB2b,
                ImportStatusId = order.ImportStatusId,
                ImportStatus = await _localizationService.GetLocalizedEnumAsync(order.ImportStatus),
                ShipmentStatusId = order.ShipmentStatusId,
                ShipmentStatus = await _localizationService.GetLocalizedEnumAsync(order.ShipmentStatus),
                NextShipmentAttemptOn = order.NextShipmentAttemptOnUtc is not null
                    && order.ShipmentStatus == Domain.ManoManoShipmentStatus.Failed
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(order.NextShipmentAttemptOnUtc.Value, DateTimeKind.Utc)
                    : null,
                LastError = order.LastError,
                PiiDeletedOn = order.PiiDeletedOnUtc is null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(order.PiiDeletedOnUtc.Value, DateTimeKind.Utc),
                Items = items.Select(item => new OrderPanelItemModel
                {
                    SellerSku = item.SellerSku,
                    Title = item.Title,
                    Quantity = item.Quantity,
                    QuantitySent = item.QuantitySent,
                    Carrier = item.Carrier
                }).ToList(),
                CanAccept = canAccept
                    && account != null
                    && order.OrderId > 0
                    && order.AcceptedOnUtc is null
                    && !isCancelled,
                CanSendShipments = canAccept
                    && (account?.UploadShipments ?? false)
                    && order.ShipmentStatus != Domain.ManoManoShipmentStatus.NotApplicable,
                LogCount = await _logService.CountByOrderAsync(order.OrderId)
            };

            // Reads the current admin's own hide preference, defaulting to false. It is passed
            // through ViewBag because it belongs to the user, not to the order.
            ViewBag.ManoManoHideOrderBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), ManoManoDefaults.HideOrderBlock, defaultValue: false);

            // The full view path points into the plugin's folder, where the default view-component
            // lookup would not search.
            return View("~/Plugins/Marketplace.ManoMano/Areas/Admin/Views/Components/ManoManoOrderPanel.cshtml", panel);
        }
    }
}
