/*
 * Renders a product-page admin panel that shows, for each active marketplace account, either the
 * product's existing offers or the first reason it cannot be exported. The component returns empty
 * content unless the widget zone, model, permission, product and at least one active account all
 * check out. EAN presence is worked out once for the product, and then each account is handled in
 * turn. For an account with offers, each offer becomes a display model through the model factory.
 * For an account without offers, checks run in a fixed order and the first failure is recorded.
 * The current user's hide-block flag travels to the view through ViewBag.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Components
{
    public class ManoManoProductPanelViewComponent : NopViewComponent
    {
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly IPermissionService _permissionService;
        protected readonly IProductAttributeService _productAttributeService;
        protected readonly IProductService _productService;
        protected readonly IStoreMappingService _storeMappingService;
        protected readonly IWorkContext _workContext;
        protected readonly ManoManoAccountService _accountService;
        protected readonly ManoManoLogService _logService;
        protected readonly ManoManoModelFactory _modelFactory;
        protected readonly ManoManoOfferBuilder _offerBuilder;
        protected readonly ManoManoOfferService _offerService;

        public ManoManoProductPanelViewComponent(
            IGenericAttributeService genericAttributeService,
            IPermissionService permissionService,
            IProductAttributeService productAttributeService,
            IProductService productService,
            IStoreMappingService storeMappingService,
            IWorkContext workContext,
            ManoManoAccountService accountService,
            ManoManoLogService logService,
            ManoManoModelFactory modelFactory,
            ManoManoOfferBuilder offerBuilder,
            ManoManoOfferService offerService)
        {
            _genericAttributeService = genericAttributeService;
            _permissionService = permissionService;
            _productAttributeService = productAttributeService;
            _productService = productService;
            _storeMappingService = storeMappingService;
            _workContext = workContext;
            _accountService = accountService;
            _logService = logService;
            _modelFactory = modelFactory;
            _offerBuilder = offerBuilder;
            _offerService = offerService;
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            // Renders nothing outside the product details zone, when the data is not a product
            // model, or for Id 0, which has no stored product to load.
            if (!widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock) || additionalData is not ProductModel model || model.Id == 0)
                return Content(string.Empty);

            // The permission is checked before any product, account or offer data is loaded.
            if (!await _permissionService.AuthorizeAsync(ManoManoPermissions.ManageConnections))
                return Content(string.Empty);

            var product = await _productService.GetProductByIdAsync(model.Id);
            // Inactive accounts are filtered out in memory after the fetch.
            var accounts = (await _accountService.GetAllAccountsAsync(false)).Where(account => account.Active).ToList();
            if (product is null || !accounts.Any())
                return Content(string.Empty);

            var panelModel = new ProductPanelModel
            {
                ProductId = product.Id,
                ProductName = product.Name,
                LogCount = await _logService.CountByProductAsync(product.Id)
            };

            var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
            // Computed once, since it does not depend on the account. With combinations, one
            // combination with an EAN is enough: three combinations with one EAN gives true.
            // Without combinations, the product's own EAN is read by passing a null combination.
            var hasEan = combinations.Any()
                ? combinations.Any(combination => !string.IsNullOrEmpty(_offerBuilder.GetEan(product, combination)))
                : !string.IsNullOrEmpty(_offerBuilder.GetEan(product, null));

            foreach (var account in accounts)
            {
                var offers = await _offerService.GetOffersByProductAsync(product.Id, account.Id);

                var accountModel = new ProductPanelAccountModel
                { 
                    AccountId = account.Id, 
                    AccountName = ManoManoModelFactory.GetAccountDisplayName(account), 
                    Platform = account.Platform, 
                    UseSandbox = account.UseSandbox
                };

                // Reasons are only worked out when the account has no offers, so existing offers
                // are shown even if the product no longer qualifies. The checks run in order and
                // the first failure wins: a deleted product reports the type reason even if it
                // also lacks an EAN. If every check passes, no reason is set.
                if (!offers.Any())
                {
                    if (product.Deleted || product.ProductType != ProductType.SimpleProduct)
                        accountModel.IneligibilityReason = "Only simple non-deleted products can be exported.";
                    else if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                        accountModel.IneligibilityReason = "Product is not mapped to the account store.";
                    else if (!hasEan)
                        accountModel.IneligibilityReason = "EAN is missing.";
                    else if (string.IsNullOrEmpty(_offerBuilder.GetProductKey(account, product)))
                        accountModel.IneligibilityReason = "No product key is configured or resolved.";
                }

                foreach (var offer in offers)
                    accountModel.Offers.Add(await _modelFactory.PrepareOfferModelAsync(offer, product, account));

                panelModel.Accounts.Add(accountModel);
            }

            // Read from a generic attribute on the current admin customer, so the panel's hidden
            // state is kept per user.
            ViewBag.HideBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), ManoManoDefaults.HideProductBlock);

            return View(ManoManoDefaults.ProductInformationViewPath, panelModel);
        }
    }
}
