/*
 * Takes offers off ManoMano by sending a zero stock for each submitted SKU and marks them removed
 * locally. It also supplies the parsing, customer, address, language and product helpers that turn
 * marketplace data into nopCommerce entities. RemoveOffersAsync checks the license, drops rows
 * that are already removed, groups the rest by active account and sends stock updates in batches,
 * writing each row's outcome to the row and the ManoMano log. The customer helper reuses a
 * customer found by email only if that customer holds the ManoMano role; otherwise it registers a
 * new customer with a random password and the Registered and ManoMano roles. The address helper
 * falls back to a platform country and folds relay-point details into the second street line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Provides orchestration methods for the ManoMano marketplace integration.
/// </summary>
public partial class ManoManoManager
{
    /// <summary>
    /// Removes the specified offers from ManoMano and keeps them hidden in nopCommerce.
    /// </summary>
    /// <param name="offerIds">The local marketplace offer identifiers.</param>
    /// <returns>The operation result.</returns>
    public virtual async Task<ManoManoRunResult> RemoveOffersAsync(IList<int> offerIds)
    {
        var result = new ManoManoRunResult();
        // A license error ends the call before any row is loaded, so nothing is counted as
        // processed or skipped.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // Rows already marked removed are dropped and at most MaxRowsPerAdminRequest rows are
        // kept. The skipped count therefore covers removed rows, rows beyond the limit and ids
        // that returned no row; for example, 120 ids with 5 removed and a limit of 100 give 100
        // rows and 20 skipped.
        var offers = (await _offerService.GetOffersByIdsAsync(offerIds))
            .Where(offer => offer.Status != ManoManoOfferStatus.Removed)
            .Take(ManoManoDefaults.MaxRowsPerAdminRequest)
            .ToList();
        result.Skipped = offerIds.Count - offers.Count;

        // Rows of accounts that are not active are left out of the groups, so they are counted
        // neither as processed nor as skipped.
        var groups = await GroupByAccountAsync(offers);
        foreach (var group in groups)
        {
            var account = group.Account;
            // Each row is kept paired with its update so per-SKU outcomes can be written back to
            // the right row after the batch is sent.
            var pending = new List<(ManoManoOffer Offer, OfferUpdateItem Update)>();

            foreach (var offer in group.Offers)
            {
                result.Processed++;
                if (offer.SubmittedOnUtc == null)
                {
                    //the item was never sent to ManoMano, so it can be hidden locally
                    offer.Status = ManoManoOfferStatus.Removed;
                    offer.NextAttemptOnUtc = null;
                    await _offerService.UpdateOfferAsync(offer);
                    result.Succeeded++;
                    continue;
                }

                // A submitted row is removed by sending a stock quantity of zero keyed by the
                // offer reference.
                pending.Add((offer, new OfferUpdateItem
                {
                    Sku = offer.Reference,
                    Stock = new OfferUpdateStock { Quantity = 0 }
                }));
            }

            //send the updates in batches to avoid one call per removed item
            foreach (var chunk in pending.Chunk(ManoManoDefaults.OfferUpdateBatchSize))
            {
                // The outcome carries a batch-level Error, a quota flag, per-SKU errors keyed by
                // reference, and details that go into every log entry for the batch.
                var outcome = await SendOfferUpdatesAsync(account, chunk.Select(update => update.Update).ToList());
                if (!string.IsNullOrEmpty(outcome.Error))
                {
                    // A batch-level error fails every row of the chunk without changing the rows,
                    // so they keep their current status and can be removed again later.
                    result.Failed += chunk.Length;
                    result.Errors.Add(outcome.Error);
                    await _logService.LogAsync(account, ManoManoLogType.Offer,
                        outcome.IsQuotaReached ? ManoManoLogLevel.Warning : ManoManoLogLevel.Error,
                        $"{chunk.Length} ManoMano offer removals failed: {outcome.Error}", outcome.Details);
                    // A reached quota stops only the remaining batches of this account, and the
                    // outer loop moves on to the next account. Rows in unsent batches stay counted
                    // as processed but neither failed nor succeeded.
                    if (outcome.IsQuotaReached)
                        break;

                    continue;
                }

                foreach (var (offer, _) in chunk)
                {
                    // Per-SKU errors are looked up by the exact offer reference. A row with an
                    // error keeps its status and only records the message, cut to 4000 characters.
                    if (outcome.SkuErrors.TryGetValue(offer.Reference, out var skuError))
                    {
                        result.Failed++;
                        offer.LastError = CommonHelper.EnsureMaximumLength("Stock update: " + skuError, 4000);
                        await _offerService.UpdateOfferAsync(offer);
                        await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error,
                            $"Removing ManoMano offer {GetOfferText(offer)} failed: {skuError}", outcome.Details,
                            productId: offer.ProductId, reference: offer.Reference);
                        continue;
                    }

                    // On success the row is reset to zero stock, offline, no data hash and no
                    // retry state, so it carries no pending upload data.
                    offer.Status = ManoManoOfferStatus.Removed;
                    offer.LastStock = 0;
                    offer.DataHash = null;
                    offer.IsOnline = false;
                    offer.Attempts = 0;
                    offer.NextAttemptOnUtc = null;
                    offer.LastError = "Removed by administrator.";
                    await _offerService.UpdateOfferAsync(offer);
                    result.Succeeded++;
                    await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Success,
                        $"ManoMano offer {GetOfferText(offer)} has been removed.", outcome.Details,
                        productId: offer.ProductId, reference: offer.Reference);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Parses text with or without an offset and returns UTC; text without an offset is read as
    /// UTC, and blank or unparsable text gives null. For example, a time of 10:00+02:00 becomes
    /// 08:00 UTC.
    /// </summary>
    protected static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            return null;

        return date.UtcDateTime;
    }

    /// <summary>
    /// Returns the parsed rate only when it is above zero, so blank, unparsable, zero or negative
    /// input all give 0, which GetAmountExclTax treats as no tax. Invariant culture makes the dot
    /// the decimal separator.
    /// </summary>
    protected static decimal ParseRate(string? value)
    {
        return decimal.TryParse(value?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) && rate > 0
            ? rate
            : 0;
    }

    /// <summary>
    /// Trimming and upper-casing let status comparisons ignore case and padding; null becomes an
    /// empty string.
    /// </summary>
    protected static string NormalizeStatus(string? status)
    {
        return status?.Trim().ToUpperInvariant() ?? string.Empty;
    }

    /// <summary>
    /// A status counts as cancelled only if its trimmed, upper-cased form is in CancelledStatuses.
    /// </summary>
    protected static bool IsCancelledStatus(string? status)
    {
        return ManoManoDefaults.CancelledStatuses.Contains(NormalizeStatus(status));
    }

    /// <summary>
    /// The rate is a percentage. With a rate of 20, an amount of 12.00 including tax gives 12 / 1.2
    /// = 10.00, rounded to two decimals with halves away from zero. A rate of 0 or below returns
    /// the amount unchanged.
    /// </summary>
    protected static decimal GetAmountExclTax(decimal amountInclTax, decimal rate)
    {
        if (rate <= 0)
            return amountInclTax;

        return Math.Round(amountInclTax / (1 + rate / 100), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Passing false counts the ManoMano role even when that role is inactive.
    /// </summary>
    protected virtual async Task<bool> IsManoManoCustomerAsync(Customer customer)
    {
        return await _customerService.IsInCustomerRoleAsync(customer, ManoManoDefaults.CustomerRoleSystemName, false);
    }

    /// <summary>
    /// An existing customer with this email is reused only if it already holds the ManoMano role;
    /// if any other customer owns the email, the method throws. A soft-deleted ManoMano customer is
    /// restored before it is returned.
    /// </summary>
    protected virtual async Task<Customer> GetOrCreateCustomerAsync(string email, int storeId, string? firstName, string? lastName)
    {
        email = email.Trim();
        var customer = await _customerService.GetCustomerByEmailAsync(email);
        if (customer != null)
        {
            if (!await IsManoManoCustomerAsync(customer))
                throw new NopException($"The email {email} is already used by another customer (customer ID {customer.Id}).");

            if (customer.Deleted)
            {
                customer.Deleted = false;
                await _customerService.UpdateCustomerAsync(customer);
            }

            return customer;
        }

        // A new customer uses the trimmed email as both email and username and is registered in
        // the given store.
        var utcNow = DateTime.UtcNow;
        customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = email,
            Username = email,
            FirstName = CommonHelper.EnsureMaximumLength(firstName?.Trim(), 255),
            LastName = CommonHelper.EnsureMaximumLength(lastName?.Trim(), 255),
            VendorId = 0,
            AdminComment = "ManoMano marketplace customer",
            IsTaxExempt = false,
            Active = true,
            CreatedOnUtc = utcNow,
            LastActivityDateUtc = utcNow,
            RegisteredInStoreId = storeId
        };

        // The customer is inserted first because the password and role mappings below need its
        // generated Id.
        await _customerService.InsertCustomerAsync(customer);

        // The 12-digit code is not returned to the caller; it is only stored in the password
        // record below.
        var password = CommonHelper.GenerateRandomDigitCode(12);
        var customerPassword = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = utcNow
        };

        // The code is stored in the store's default password format. With Hashed, a new 5-byte
        // salt is created and stored next to the hash.
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                customerPassword.Password = password;
                break;
            case PasswordFormat.Encrypted:
                customerPassword.Password = _encryptionService.EncryptText(password);
                break;
            case PasswordFormat.Hashed:
                var saltKey = _encryptionService.CreateSaltKey(5);
                customerPassword.PasswordSalt = saltKey;
                customerPassword.Password = _encryptionService.CreatePasswordHash(password, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(customerPassword);

        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName)
            ?? throw new NopException("Registered customer role could not be loaded.");

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = registeredRole.Id
        });

        // Any Guests role mapping is removed so the new customer is only registered and not a
        // guest as well.
        var guestRole = (await _customerService.GetCustomerRolesAsync(customer))
            .FirstOrDefault(role => role.SystemName == NopCustomerDefaults.GuestsRoleName);
        if (guestRole != null)
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);

        // The ManoMano role is created on first use as an active system role, and later calls find
        // it by system name.
        var manoManoRole = await _customerService.GetCustomerRoleBySystemNameAsync(ManoManoDefaults.CustomerRoleSystemName);
        if (manoManoRole == null)
        {
            manoManoRole = new CustomerRole
            {
                Name = ManoManoDefaults.CustomerRoleName,
                Active = true,
                IsSystemRole = true,
                SystemName = ManoManoDefaults.CustomerRoleSystemName
            };
            await _customerService.InsertCustomerRoleAsync(manoManoRole);
        }

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = manoManoRole.Id
        });

        return customer;
    }

    /// <summary>
    /// Looks up the two-letter ISO code first and falls back to a case-insensitive name match among
    /// all countries, hidden ones included. Returns null when neither matches or both fields are
    /// blank.
    /// </summary>
    protected virtual async Task<Country?> FindCountryAsync(AddressDto? address)
    {
        if (!string.IsNullOrWhiteSpace(address?.CountryIso))
        {
            var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(address.CountryIso.Trim());
            if (country != null)
                return country;
        }

        if (string.IsNullOrWhiteSpace(address?.Country))
            return null;

        var name = address.Country.Trim();
        return (await _countryService.GetAllCountriesAsync(showHidden: true))
            .FirstOrDefault(country => string.Equals(country.Name, name, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Builds an unsaved address. The flag reports that the address's own country could not be
    /// matched; the platform country is then used, and it may itself be null.
    /// </summary>
    protected virtual async Task<(Address Address, bool CountryFallbackUsed)> PrepareAddressAsync(AddressDto? address, string email, AddressDto? relay, Country? platformCountry)
    {
        var country = await FindCountryAsync(address);
        var countryFallbackUsed = country == null;
        country ??= platformCountry;

        var address1 = address?.AddressLine1?.Trim() ?? string.Empty;
        // Lines two and three are joined with a space and blank parts are skipped, so two filled
        // lines become one and a single filled line stays as it is.
        var address2 = string.Join(" ", new[] { address?.AddressLine2, address?.AddressLine3 }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim()));

        // For a relay point, the relay's company (or its contact name when no company is set), its
        // street and its zip and city are joined with commas and put before the second line after
        // the word Relay.
        if (relay != null)
        {
            var relayName = !string.IsNullOrWhiteSpace(relay.Company)
                ? relay.Company.Trim()
                : $"{relay.FirstName} {relay.LastName}".Trim();
            var relayLines = string.Join(", ", new[] { relayName, relay.AddressLine1?.Trim(), $"{relay.ZipCode} {relay.City}".Trim() }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
            address2 = $"Relay {relayLines} {address2}".Trim();
        }

        // When the store has the second street line disabled, that text is appended to the first
        // line so the relay details and extra lines are kept.
        if (!_addressSettings.StreetAddress2Enabled && !string.IsNullOrEmpty(address2))
        {
            address1 = $"{address1} {address2}".Trim();
            address2 = string.Empty;
        }

        // Names are cut to 400 characters, and the email is the one passed in rather than an
        // address field.
        var entity = new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(address?.FirstName?.Trim(), 400),
            LastName = CommonHelper.EnsureMaximumLength(address?.LastName?.Trim(), 400),
            Email = email,
            Company = address?.Company?.Trim(),
            CountryId = country?.Id,
            City = address?.City?.Trim(),
            Address1 = address1,
            Address2 = address2,
            ZipPostalCode = address?.ZipCode?.Trim(),
            PhoneNumber = address?.Phone?.Trim(),
            CreatedOnUtc = DateTime.UtcNow
        };
        return (entity, countryFallbackUsed);
    }

    /// <summary>
    /// Uses the store's languages, or all languages when the store has none, and throws when there
    /// are none at all; without a culture the first language is returned. Otherwise an exact
    /// culture match wins, then a match on the part before the dash, then the first language. For
    /// example, fr-BE matches a fr-FR or fr language.
    /// </summary>
    protected virtual async Task<Language> GetOrderLanguageAsync(int storeId, string? culture)
    {
        var languages = await _languageService.GetAllLanguagesAsync(storeId: storeId);
        if (!languages.Any())
            languages = await _languageService.GetAllLanguagesAsync();

        if (!languages.Any())
            throw new NopException("At least one language must be available.");

        if (string.IsNullOrWhiteSpace(culture))
            return languages.First();

        var prefix = culture.Split('-')[0];
        return languages.FirstOrDefault(language => string.Equals(language.LanguageCulture, culture, StringComparison.InvariantCultureIgnoreCase))
            ?? languages.FirstOrDefault(language =>
                !string.IsNullOrEmpty(language.LanguageCulture) &&
                (language.LanguageCulture.Equals(prefix, StringComparison.InvariantCultureIgnoreCase) ||
                 language.LanguageCulture.StartsWith(prefix + "-", StringComparison.InvariantCultureIgnoreCase)))
            ?? languages.First();
    }

    /// <summary>
    /// Only existing, non-deleted simple products are accepted.
    /// </summary>
    protected static bool IsValidOrderProduct(Product? product)
    {
        return product != null && !product.Deleted && product.ProductType == ProductType.SimpleProduct;
    }

    /// <summary>
    /// Builds an unsaved, unpublished simple product that does not manage stock and allows 1 to
    /// 10000 per order. The SKU is cut to 400 characters and the name to MaxTitleLength.
    /// </summary>
    protected static Product CreateUnpublishedProduct(string sku, string name, decimal price)
    {
        var utcNow = DateTime.UtcNow;
        return new Product
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            Sku = CommonHelper.EnsureMaximumLength(sku, 400),
            Name = CommonHelper.EnsureMaximumLength(name, ManoManoDefaults.MaxTitleLength),
            Published = false,
            Price = price,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            LowStockActivity = LowStockActivity.Nothing,
            ManageInventoryMethod = ManageInventoryMethod.DontManageStock,
            IsShipEnabled = true,
            CreatedOnUtc = utcNow,
            UpdatedOnUtc = utcNow
        };
    }
}
