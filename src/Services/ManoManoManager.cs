using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Logger;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Plugin.Misc.JalmeZa.Core.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    #region Fields

    protected readonly AddressSettings _addressSettings;
    protected readonly CurrencySettings _currencySettings;
    protected readonly CustomerSettings _customerSettings;
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly IAddressService _addressService;
    protected readonly ICountryService _countryService;
    protected readonly ICurrencyService _currencyService;
    protected readonly ICustomerService _customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter;
    protected readonly IEncryptionService _encryptionService;
    protected readonly IEventPublisher _eventPublisher;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly ILogger _logger;
    protected readonly IOrderProcessingService _orderProcessingService;
    protected readonly IOrderService _orderService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
    protected readonly ISettingService _settingService;
    protected readonly IShipmentService _shipmentService;
    protected readonly IStoreMappingService _storeMappingService;
    protected readonly IStoreService _storeService;
    protected readonly TaxSettings _taxSettings;

    protected readonly ManoManoAccountService _accountService;
    protected readonly ManoManoHttpClient _manoManoHttpClient;
    protected readonly ManoManoLogService _logService;
    protected readonly ManoManoOfferBuilder _offerBuilder;
    protected readonly ManoManoOfferService _offerService;
    protected readonly ManoManoOrderService _manoManoOrderService;
    protected readonly TestDataPlugin _vsn;

    private const string _debugPriceAndStockMessageFormat = "Price and stock: ";

    #endregion

    #region Ctor

    public ManoManoManager(AddressSettings addressSettings,
        CurrencySettings currencySettings,
        CustomerSettings customerSettings,
        ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        IEncryptionService encryptionService,
        IEventPublisher eventPublisher,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILogger logger,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        ISettingService settingService,
        IShipmentService shipmentService,
        IStoreMappingService storeMappingService,
        IStoreService storeService,
        TaxSettings taxSettings,
        ManoManoAccountService accountService,
        ManoManoHttpClient manoManoHttpClient,
        ManoManoLogService logService,
        ManoManoOfferBuilder offerBuilder,
        ManoManoOfferService offerService,
        ManoManoOrderService manoManoOrderService,
        TestDataPlugin vsn)
    {
        _addressSettings = addressSettings;
        _currencySettings = currencySettings;
        _customerSettings = customerSettings;
        _zendatraLogger = zendatraLogger;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _encryptionService = encryptionService;
        _eventPublisher = eventPublisher;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _logger = logger;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productRepository = productRepository;
        _productAttributeCombinationRepository = productAttributeCombinationRepository;
        _settingService = settingService;
        _shipmentService = shipmentService;
        _storeMappingService = storeMappingService;
        _storeService = storeService;
        _taxSettings = taxSettings;

        _accountService = accountService;
        _manoManoHttpClient = manoManoHttpClient;
        _logService = logService;
        _offerBuilder = offerBuilder;
        _offerService = offerService;
        _manoManoOrderService = manoManoOrderService;

        _vsn = vsn;
    }

    #endregion

    #region Utilities

    protected async Task LogMessageAsync(string message)
    {
        if ((await LoadSettingsAsync()).showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    protected async Task AddOrderNoteAsync(int orderId, string note)
    {
        if (orderId <= 0)
            return;

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = orderId,
            Note = "[ManoMano] " + note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    protected async Task<string> CheckLicenseAsync()
    {
        try
        {
            var licenseStatus = await _vsn.GetLicenseStatusAsync();
            return licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired
                ? await _vsn.GetMessageAboutLicenceAsync()
                : null;
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

    protected async Task<IList<ManoManoAccount>> GetActiveAccountsAsync(int? accountId = null, Func<ManoManoAccount, bool> predicate = null)
    {
        return (await _accountService.GetAllAccountsAsync(true))
            .Where(account => !accountId.HasValue || accountId.Value <= 0 || account.Id == accountId.Value)
            .Where(account => predicate == null || predicate(account))
            .ToList();
    }

    protected static TimeSpan GetRetryDelay(int attempts)
    {
        return ManoManoDefaults.RetryDelays[Math.Clamp(attempts, 1, ManoManoDefaults.RetryDelays.Length) - 1];
    }

    protected static ManoManoPlatformInfo GetPlatform(ManoManoAccount account)
    {
        return ManoManoDefaults.GetPlatform(account?.Platform) ?? ManoManoDefaults.Platforms[0];
    }

    protected async Task<string> LogQuotaReachedAsync(ManoManoAccount account, ManoManoLogType logType, string details)
    {
        var message = "ManoMano quota reached for account \"" + account.Name + "\"";
        await _logService.LogAsync(account, logType, ManoManoLogLevel.Warning, message, details);
        return message;
    }

    #endregion

    #region Common

    public virtual async Task<ManoManoMarketplaceSettings> LoadSettingsAsync()
    {
        return await _settingService.LoadSettingAsync<ManoManoMarketplaceSettings>();
    }

    public virtual async Task<(string Message, string Error, string Warning)> TestConnectionAsync(ManoManoAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        if (!ManoManoAccountService.HasCredentials(account))
            return (null, "Delÿ Composium account ID and access key are required.", null);

        var platform = GetPlatform(account);
        var offerResponse = await _manoManoHttpClient.GetOffersInfoAsync(account, null, true, 1, ManoManoDefaults.ConnectionTestPageSize);
        if (!offerResponse.IsSuccess)
        {
            var suffix = offerResponse.StatusCode switch
            {
                (int)HttpStatusCode.Unauthorized when offerResponse.Body?.Contains("SELLER_ACCOUNT_NOT_FOUND", StringComparison.Ordinal) == true => " Check the selected Delÿ Composium platform ID.",
                (int)HttpStatusCode.Unauthorized => " Check the selected Delÿ Composium platform ID, account ID and access key.",
                (int)HttpStatusCode.Forbidden => " Check the selected Delÿ Composium platform ID.",
                _ => string.Empty
            };
            var error = offerResponse.Error + suffix;
            await _logService.LogAsync(account, ManoManoLogType.Connection, ManoManoLogLevel.Error, "Connection test failed: " + error, offerResponse.FormatDetails());
            return (null, error, null);
        }

        var offersOnline = offerResponse.Data?.Pagination?.Items ?? offerResponse.Data?.Content?.Count ?? 0;
        string warning = null;
        var orders = "unavailable";

        var orderResponse = await _manoManoHttpClient.GetOrdersAsync(account, null, null, 1, ManoManoDefaults.ConnectionTestPageSize);
        if (!orderResponse.IsSuccess)
        {
            warning = $"Order access is not available: {orderResponse.Error}";
            await _logService.LogAsync(account, ManoManoLogType.Connection, ManoManoLogLevel.Warning, warning, orderResponse.FormatDetails());
        }
        else
        {
            orders = (orderResponse.Data?.Pagination?.Items ?? orderResponse.Data?.Content?.Count ?? 0).ToString();
        }

        var message = $"{platform.DisplayName}: seller {account.SellerContractId}; online offers {offersOnline}; orders {orders}.";
        await _logService.LogAsync(account, ManoManoLogType.Connection, ManoManoLogLevel.Success, message, offerResponse.FormatDetails());
        return (message, null, warning);
    }

    public virtual async Task DeleteOldLogRecordsAsync()
    {
        var settings = await LoadSettingsAsync();
        if (settings.LogRetentionDays <= 0)
            return;

        await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
    }

    protected virtual async Task<string> GetIneligibilityReasonAsync(ManoManoAccount account, Product product)
    {
        if (product == null || product.Deleted)
            return "product does not exist";

        if (product.ProductType != ProductType.SimpleProduct)
            return "only simple products can be listed";

        if (!product.Published)
            return "product is not published";

        if (!product.VisibleIndividually)
            return "product is not visible individually";

        if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
            return "product is not mapped to the account store";

        return null;
    }

    protected static string GetOfferText(ManoManoOffer offer)
    {
        return ManoManoOfferBuilder.IsMarkerEan(offer.Ean)
            ? "SKIPPED PRODUCT " + offer.Reference
            : $"EAN {offer.Ean}, SKU {offer.Reference}";
    }

    protected static bool IsSkippedProductMarker(ManoManoOffer offer)
    {
        return offer?.SubmittedOnUtc == null && (offer?.Ean?.StartsWith(ManoManoDefaults.SkippedProductMarkerPrefix, StringComparison.InvariantCultureIgnoreCase) ?? false);
    }

    protected static JObject ParseReasons(ManoManoOffer offer)
    {
        if (string.IsNullOrWhiteSpace(offer.LastReasons))
            return new JObject();

        try
        {
            return JToken.Parse(offer.LastReasons) as JObject ?? new JObject();
        }
        catch
        {
            return new JObject();
        }
    }

    protected static string GetFirstInactiveReason(JObject reasons)
    {
        if (reasons[ManoManoDefaults.InactiveReasonsKey] is not JArray productReasons)
            return null;

        return productReasons.OfType<JObject>()
            .Select(reason => reason.Value<string>("reason"))
            .FirstOrDefault(reason => !string.IsNullOrWhiteSpace(reason));
    }

    protected static string FormatReasons(JObject reasons)
    {
        return reasons != null && reasons.HasValues ? reasons.ToString(Formatting.Indented) : null;
    }

    protected virtual async Task SaveSkippedProductMarkerAsync(ManoManoAccount account, Product product, IList<string> errors)
    {
        var marker = $"{ManoManoDefaults.SkippedProductMarkerPrefix}{product.Id}";
        var existingByProduct = await _offerService.GetOfferAsync(account.Id, product.Id);
        var existingByMarker = existingByProduct ?? await _offerService.GetOfferByEanAsync(account.Id, marker);
        if (existingByMarker == null)
            existingByMarker ??= await _offerService.GetOfferByReferenceAsync(account.Id, marker);

        if (existingByMarker != null)
            return;

        var now = DateTime.UtcNow;
        await _offerService.InsertOfferAsync(new ManoManoOffer
        {
            AccountId = account.Id,
            ProductId = product.Id,
            CombinationId = 0,
            Ean = marker,
            Reference = marker,
            Status = ManoManoOfferStatus.Skipped,
            LastError = CommonHelper.EnsureMaximumLength(string.Join("; ", errors) + ".", 4000),
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        });
    }

    protected virtual async Task DeleteSkippedProductMarkerAsync(ManoManoAccount account, int productId)
    {
        var offer = await _offerService.GetOfferAsync(account.Id, productId);
        if (IsSkippedProductMarker(offer))
            await _offerService.DeleteOfferAsync(offer);
    }

    #endregion
}
