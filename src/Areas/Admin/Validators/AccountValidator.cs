/*
 * Checks the account settings form before it is saved and attaches a localized message to every
 * rule, read through the localization service when the validator is built. The constructor sets up
 * all the rules. Most rules check one field against a fixed bound. Three rules go further: the
 * platform value must be resolved by ManoManoDefaults.GetPlatform to a non-null result, the
 * maximum shipping time is compared with the minimum from the same model, and two rules run only
 * under a When condition. Fields with two chained checks reuse one resource key, so either failure
 * shows the same text. For example, with ShippingTimeMin 5 and ShippingTimeMax 3, both fields pass
 * the 0–99 range check, but the maximum fails the comparison and reports the ShippingTime message.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Validators
{
    /// <summary>
    /// Represents an account model validator
    /// </summary>
    public class AccountValidator : BaseNopValidator<AccountModel>
    {
        #region Ctor
        /// <summary>
        /// Validator constructor
        /// </summary>
        /// <param name="localizationService">Localization service</param>
        public AccountValidator(ILocalizationService localizationService)
        {
            //set validation rules

            //frendly name
            RuleFor(model => model.Name)
                    .NotEmpty()
                    .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.Name));

            //store id
            RuleFor(model => model.StoreId)
                .GreaterThan(0)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.StoreId));

            //platform
            RuleFor(model => model.Platform)
                .Must(platform => ManoManoDefaults.GetPlatform(platform) is not null)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.Platform));

            //merchant contract id
            RuleFor(model => model.SellerContractId)
                .GreaterThan(0)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.SellerContractId));

            //API key
            When(model => !model.HasApiKey, () =>
            {
                // This rule applies only when HasApiKey is false, so a model with HasApiKey true
                // passes with a null or empty ApiKey. When it applies, NotEmpty rejects null,
                // empty and whitespace-only values. The other field rules in this constructor are
                // not inside When blocks and are checked on every submission.
                RuleFor(model => model.ApiKey)
                    .NotEmpty()
                    .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.ApiKey));
            });

            //reference prefix
            RuleFor(model => model.ReferencePrefix)
                .MaximumLength(50)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.ReferencePrefix));

            //carrier grid name
            RuleFor(model => model.CarrierGridName)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.CarrierGridName))
                .MaximumLength(100)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.CarrierGridName));

            //min shipping time
            RuleFor(model => model.ShippingTimeMin)
                .InclusiveBetween(0, 99)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.ShippingTime));

            //min and max shipping times difference
            RuleFor(model => model.ShippingTimeMax)
                .InclusiveBetween(0, 99)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.ShippingTime))
                .GreaterThanOrEqualTo(model => model.ShippingTimeMin)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.ShippingTime));

            //weight
            RuleFor(model => model.DefaultWeight)
                .GreaterThan(decimal.Zero)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.DefaultWeight));

            //eco-participation
            RuleFor(model => model.EcoParticipation)
                .GreaterThanOrEqualTo(decimal.Zero)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.EcoParticipation));

            //price markup percentage
            RuleFor(model => model.PriceMarkupPercent)
                .InclusiveBetween(-90, 1000)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.PriceMarkupPercent));

            //stock reserve
            RuleFor(model => model.StockReserve)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.StockReserve));

            //maximum stock
            RuleFor(model => model.MaxStock)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.MaxStock));

            //default stock
            RuleFor(model => model.DefaultStock)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.DefaultStock));

            //email
            When(model => model.ImportOrders || !string.IsNullOrWhiteSpace(model.VirtualCustomerEmail),
                () =>
                {
                    // The condition ties this check to order import or to any value typed into the
                    // field. With ImportOrders false and the field null or whitespace, nothing is
                    // checked, so the field can stay blank. With ImportOrders true and the field
                    // empty or only spaces, NotEmpty fails. With ImportOrders false and the text
                    // "abc", the condition holds through the second operand, and IsEmailAddress
                    // rejects it. Both failures use the VirtualEmail resource.
                    RuleFor(model => model.VirtualCustomerEmail)
                        .NotEmpty()
                        .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.VirtualEmail))
                        .IsEmailAddress()
                        .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.VirtualEmail));
                });

            //default carrier
            RuleFor(model => model.DefaultCarrier)
                .MaximumLength(100)
                .WithMessageAwait(localizationService.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.DefaultCarrier));
        }
        #endregion
    }
}
