/*
 * Builds the admin-side view data for the marketplace plugin: a selectable account list, a display
 * model for one offer, and a text-and-success pair for a batch run result. Accounts come from the
 * injected account service. Labels, enum names and message templates come from localization
 * resources. Stored UTC timestamps are converted to the current user's time through the date-time
 * helper.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Catalog;
using Nop.Services.Helpers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Factories;

public class ManoManoModelFactory
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly ManoManoAccountService _accountService;

    public ManoManoModelFactory(IDateTimeHelper dateTimeHelper, ILocalizationService localizationService, ManoManoAccountService accountService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _accountService = accountService;
    }

    /// <summary>
    /// If Platform is non-blank, the platform is placed between two entries of StringR.B31EA9825B
    /// after the name. Otherwise the bare name is returned. A null account throws.
    /// </summary>
    public static string GetAccountDisplayName(ManoManoAccount account)
    {
        if (!string.IsNullOrWhiteSpace(account.Platform))
            return $"{account.Name}{StringR.B31EA9825B[78]}{account.Platform}{StringR.B31EA9825B[79]}";

        return account.Name;
    }

    /// <summary>
    /// Appends one item per account to the caller's list without clearing it, and returns the id
    /// that ended up selected. The caller should use this returned id rather than the one it passed
    /// in.
    /// </summary>
    public virtual async Task<int> PrepareAccountsAsync(IList<SelectListItem> items, int accountId)
    {
        var accounts = await _accountService.GetAllAccountsAsync(false);
        // When the requested id is not among the accounts, the first active account is chosen,
        // then the first account of any kind, then 0. For example, with id 9 requested and
        // accounts [3 inactive, 4 active], 4 is returned. An empty list returns 0 and adds
        // nothing.
        if (!accounts.Any(account => account.Id == accountId))
            accountId = (accounts.FirstOrDefault(account => account.Active) ?? accounts.FirstOrDefault())?.Id ?? 0;

        var inactiveSuffix = await _localizationService.GetResourceAsync(StringR.B31EA9825B[33]);
        foreach (var account in accounts)
        {
            var text = GetAccountDisplayName(account);
            // Inactive accounts stay in the list. Their label gets a separator entry and the
            // localized inactive suffix, fetched once before the loop.
            if (!account.Active)
                text += StringR.B31EA9825B[34] + inactiveSuffix;

            items.Add(new SelectListItem(text, account.Id.ToString(), account.Id == accountId));
        }

        return accountId;
    }

    /// <summary>
    /// Product and account may be null. A missing product shows a table entry followed by the
    /// product id. A missing account passes a null platform to the defaults helpers.
    /// </summary>
    public virtual async Task<OfferModel> PrepareOfferModelAsync(ManoManoOffer offer, Product? product, ManoManoAccount? account)
    {
        var platform = ManoManoDefaults.GetPlatform(account?.Platform);

        // LastPrice joins the formatted price, a separator and the platform currency code, then
        // trims it. Trimming drops the trailing separator when no platform is found. The retail
        // price is appended only when present. NextAttemptOn is shown only for offers in Error
        // status.
        return new OfferModel
        {
            Id = offer.Id,
            AccountId = offer.AccountId,
            ProductId = offer.ProductId,
            ProductName = product?.Name ?? $"{StringR.B31EA9825B[35]}{offer.ProductId}",
            CombinationId = offer.CombinationId,
            Ean = offer.Ean,
            Reference = offer.Reference,
            Mmid = offer.Mmid?.ToString(CultureInfo.InvariantCulture),
            CatalogTitle = offer.CatalogTitle,
            IdMe = offer.IdMe?.ToString(CultureInfo.InvariantCulture),
            ProductUrl = ManoManoDefaults.GetProductUrl(account?.Platform, offer.IdMeLink),
            StatusId = offer.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(offer.Status),
            IsOnline = offer.IsOnline,
            ManoManoStatus = offer.ManoManoStatus,
            LastPrice = offer.LastPrice is null
                ? null
                : $"{offer.LastPrice.Value.ToString(StringR.B31EA9825B[36], CultureInfo.InvariantCulture)}{StringR.B31EA9825B[37]}{platform?.CurrencyCode}".Trim() + (offer.LastRetailPrice is null ? string.Empty : $"{StringR.B31EA9825B[38]}{offer.LastRetailPrice.Value.ToString(StringR.B31EA9825B[36], CultureInfo.InvariantCulture)}{StringR.B31EA9825B[40]}"),
            LastStock = offer.LastStock,
            LastError = offer.LastError,
            LastReasons = offer.LastReasons,
            Attempts = offer.Attempts,
            NextAttemptOn = offer.NextAttemptOnUtc.HasValue && offer.Status == ManoManoOfferStatus.Error
                ? await _dateTimeHelper.ConvertToUserTimeAsync(offer.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                : null,
            SubmittedOn = offer.SubmittedOnUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(offer.SubmittedOnUtc.Value, DateTimeKind.Utc)
                : null,
            LastStatusCheck = offer.LastStatusCheckUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(offer.LastStatusCheckUtc.Value, DateTimeKind.Utc)
                : null,
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(offer.UpdatedOnUtc, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// A busy result returns the busy message and false without formatting anything else.
    /// </summary>
    public virtual async Task<(string Text, bool Success)> FormatRunResultAsync(ManoManoRunResult result, string resourceName)
    {
        if (result.IsBusy)
            return (await _localizationService.GetResourceAsync(StringR.B31EA9825B[41]), false);

        // The resource template receives Processed, Succeeded, Failed and Skipped as placeholders
        // {0} to {3}. A template that uses a higher index makes string.Format throw.
        var text = string.Format(await _localizationService.GetResourceAsync(resourceName), result.Processed, result.Succeeded, result.Failed, result.Skipped);
        if (result.Errors.Any())
            text += Environment.NewLine + string.Join(Environment.NewLine, result.Errors);

        // Skipped items do not affect success. For example, 5 processed, 4 succeeded, 0 failed, 1
        // skipped and no errors gives true, but a single listed error makes it false.
        return (text, result.Failed == 0 && !result.Errors.Any());
    }
}
