using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Builds, validates, normalizes and compares outbound ManoMano offers
/// </summary>
public class ManoManoOfferBuilder
{
    #region Fields

    protected readonly ICurrencyService _currencyService;
    protected readonly IMeasureService _measureService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductService _productService;

    #endregion

    #region Ctor

    /// <summary>
    /// Creates an instance of the ManoMano offer builder
    /// </summary>
    /// <param name="currencyService">Currency service</param>
    /// <param name="measureService">Measure service</param>
    /// <param name="productAttributeParser">Product attribute parser</param>
    /// <param name="productService">Product service</param>
    public ManoManoOfferBuilder(ICurrencyService currencyService,
        IMeasureService measureService,
        IProductAttributeParser productAttributeParser,
        IProductService productService)
    {
        _currencyService = currencyService;
        _measureService = measureService;
        _productAttributeParser = productAttributeParser;
        _productService = productService;
    }

    #endregion

    #region Methods

    #region Static helpers

    /// <summary>
    /// Gets the selected product key value from a product
    /// </summary>
    /// <param name="productKey">ManoMano product key</param>
    /// <param name="product">Product</param>
    /// <returns>Trimmed product key value</returns>
    public static string GetProductKeyValue(ProductKey productKey, Product product)
    {
        return (productKey switch
        {
            ProductKey.Id => product.Id.ToString(CultureInfo.InvariantCulture),
            ProductKey.Gtin => product.Gtin,
            ProductKey.ManufacturerPartNumber => product.ManufacturerPartNumber,
            _ => product.Sku,
        })?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Gets the selected product key value from a product attribute combination
    /// </summary>
    /// <param name="productKey">ManoMano product key</param>
    /// <param name="combination">Product attribute combination</param>
    /// <returns>Trimmed product key value</returns>
    public static string GetCombinationKeyValue(ProductKey productKey, ProductAttributeCombination combination)
    {
        return (productKey switch
        {
            ProductKey.Gtin => combination.Gtin,
            ProductKey.ManufacturerPartNumber => combination.ManufacturerPartNumber,
            ProductKey.Sku => combination.Sku,
            _ => null,
        })?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Normalizes a GTIN to the exact numeric format required by ManoMano
    /// </summary>
    /// <param name="gtin">nopCommerce GTIN value</param>
    /// <returns>GTIN-13, GTIN-14 or null when the value is not supported</returns>
    public static string NormalizeEan(string gtin)
    {
        if (string.IsNullOrWhiteSpace(gtin))
        {
            return null;
        }

        var digits = new string(gtin.Where(character => !char.IsWhiteSpace(character) && character != '-').ToArray());
        if (digits.Length is 0 || !digits.All(char.IsAsciiDigit))
        {
            return null;
        }

        return digits.Length is 8 or 12 ? digits.PadLeft(13, '0') : digits.Length is 13 or 14 ? digits : null;
    }

    /// <summary>
    /// Compares two identifiers while ignoring leading numeric zeroes
    /// </summary>
    /// <param name="first">First identifier</param>
    /// <param name="second">Second identifier</param>
    /// <returns>True when the identifiers match</returns>
    public static bool IsSameIdentifier(string first, string second)
    {
        return !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
            string.Equals(first.Trim().TrimStart('0'), second.Trim().TrimStart('0'), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Gets a value indicating whether an EAN is actually a non-sendable plugin marker
    /// </summary>
    /// <param name="ean">EAN value</param>
    /// <returns>True when the value is a marker</returns>
    public static bool IsMarkerEan(string ean)
    {
        return string.IsNullOrEmpty(ean) ||
            ean.StartsWith(ManoManoDefaults.SkippedProductMarkerPrefix, StringComparison.Ordinal) ||
            ean.StartsWith(ManoManoDefaults.LinkedOfferMarkerPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gets the outbound ManoMano shipping object
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="weight">Offer weight in the configured measure unit</param>
    /// <returns>Shipping object</returns>
    public static OfferShipping GetShipping(ManoManoAccount account, decimal weight)
    {
        return new OfferShipping
        {
            CarrierGrid =
            [
                new OfferCarrierGrid
                {
                    Name = account.CarrierGridName?.Trim(),
                    ShippingTimeMin = Math.Max(0, account.ShippingTimeMin),
                    ShippingTimeMax = Math.Max(account.ShippingTimeMin, account.ShippingTimeMax)
                }
            ],
            DisplayWeight = weight
        };
    }

    /// <summary>
    /// Gets the outbound packaging object
    /// </summary>
    /// <param name="product">Product or combination parent product</param>
    /// <returns>Packaging object</returns>
    public static OfferPackaging GetPackaging(Product product)
    {
        return new OfferPackaging
        {
            MinQuantity = Math.Max(1, product?.OrderMinimumQuantity ?? 1),
            Increment = 1
        };
    }

    /// <summary>
    /// Gets the French eco participation amount
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <returns>Amount for France or null for other platforms</returns>
    public static decimal? GetEcoParticipation(ManoManoAccount account)
    {
        return string.Equals(account.Platform, ManoManoDefaults.PlatformFrance, StringComparison.OrdinalIgnoreCase)
            ? Math.Max(decimal.Zero, account.EcoParticipation)
            : null;
    }

    /// <summary>
    /// Builds the complete outbound ManoMano offer request
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="offer">Offer to upload</param>
    /// <param name="product">Product or combination parent product</param>
    /// <param name="sendEan">True when the original valid EAN should be sent</param>
    /// <param name="price">Normalized price</param>
    /// <param name="retailPrice">Normalized retail price</param>
    /// <param name="stock">Calculated stock</param>
    /// <param name="weight">Offer weight in the configured measure unit</param>
    /// <returns>Outbound offer request</returns>
    public static OfferRequest BuildOfferRequest(ManoManoAccount account, ManoManoOffer offer, Product product,
        bool sendEan, decimal price, decimal? retailPrice, int stock, decimal weight)
    {
        return new OfferRequest
        {
            Sku = offer.Reference,
            Ean = sendEan && !IsMarkerEan(offer.Ean) ? offer.Ean : null,
            Stock = Math.Max(0, stock),
            Pricing = new OfferPricing
            {
                PriceVatIncluded = price,
                RetailPriceVatIncluded = retailPrice,
                EcoParticipation = GetEcoParticipation(account)
            },
            Shipping = GetShipping(account, weight),
            Packaging = GetPackaging(product)
        };
    }

    /// <summary>
    /// Computes the hash of outbound data, without the request timestamp
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="offer">Offer to upload</param>
    /// <param name="product">Product or combination parent product</param>
    /// <param name="weight">Offer weight in the configured measure unit</param>
    /// <returns>SHA-256 hash</returns>
    public static string ComputeDataHash(ManoManoAccount account, ManoManoOffer offer, Product product, decimal weight)
    {
        var json = JsonConvert.SerializeObject(new
        {
            ean = offer.Ean,
            sku = offer.Reference,
            shipping = GetShipping(account, weight),
            packaging = GetPackaging(product),
            eco_participation = GetEcoParticipation(account)
        }, ManoManoHttpClient.SerializerSettings);

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    #endregion

    #region Offer construction

    /// <summary>
    /// Gets the raw normalized EAN from a product or combination
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="combination">Product attribute combination</param>
    /// <returns>GTIN-13/GTIN-14 or null</returns>
    public virtual string GetEan(Product product, ProductAttributeCombination combination)
    {
        return combination is null ? NormalizeEan(product?.Gtin) : NormalizeEan(combination.Gtin);
    }

    /// <summary>
    /// Gets the selected product key value
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="product">Product</param>
    /// <returns>Product key value without prefix</returns>
    public virtual string GetProductKey(ManoManoAccount account, Product product)
    {
        return GetProductKeyValue(account.ProductKey, product);
    }

    /// <summary>
    /// Gets the ManoMano seller reference with prefix
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Product attribute combination</param>
    /// <returns>Reference not longer than <see cref="ManoManoDefaults.MaxReferenceLength"/> characters</returns>
    public virtual string GetReference(ManoManoAccount account, Product product, ProductAttributeCombination combination = null)
    {
        var prefix = account.ReferencePrefix?.Trim() ?? string.Empty;
        var value = combination is null
            ? GetProductKeyValue(account.ProductKey, product)
            : GetCombinationKeyValue(account.ProductKey, combination);

        if (string.IsNullOrEmpty(value) && combination is not null)
        {
            var productValue = GetProductKeyValue(account.ProductKey, product);
            value = string.IsNullOrEmpty(productValue) ? string.Empty : $"{productValue}-{combination.Id}";
        }

        return CommonHelper.EnsureMaximumLength(string.IsNullOrEmpty(value) ? string.Empty : prefix + value, ManoManoDefaults.MaxReferenceLength);
    }

    /// <summary>
    /// Gets the account platform currency or null when unsupported
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <returns>nopCommerce currency</returns>
    public virtual async Task<Currency> GetCurrencyAsync(ManoManoAccount account)
    {
        var platform = ManoManoDefaults.GetPlatform(account.Platform) ?? ManoManoDefaults.Platforms[0];
        return await _currencyService.GetCurrencyByCodeAsync(platform.CurrencyCode);
    }

    /// <summary>
    /// Gets a value indicating whether a product is eligible for offer publication
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>True when the product is available</returns>
    public virtual bool IsAvailable(Product product)
    {
        if (product is null || product.Deleted || !product.Published || product.DisableBuyButton)
        {
            return false;
        }

        var now = DateTime.UtcNow;
        return (!product.AvailableStartDateTimeUtc.HasValue || product.AvailableStartDateTimeUtc.Value <= now) &&
            (!product.AvailableEndDateTimeUtc.HasValue || product.AvailableEndDateTimeUtc.Value >= now);
    }

    /// <summary>
    /// Gets price and validation error
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="currency">Target currency</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Product attribute combination</param>
    /// <returns>Price or validation error</returns>
    public virtual async Task<(decimal? Price, string Error)> GetPriceAsync(ManoManoAccount account, Currency currency, Product product, ProductAttributeCombination combination)
    {
        var platform = ManoManoDefaults.GetPlatform(account.Platform) ?? ManoManoDefaults.Platforms[0];
        if (currency is null)
        {
            return (null, $"The {platform.CurrencyCode} currency is not enabled or its rate is unavailable");
        }

        if (product is null)
        {
            return (null, "Product data is unavailable");
        }

        var price = product.Price;
        if (combination is not null)
        {
            if (combination.OverriddenPrice.HasValue)
            {
                price = combination.OverriddenPrice.Value;
            }
            else if (!string.IsNullOrEmpty(combination.AttributesXml))
            {
                var adjustments = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
                foreach (var adjustment in adjustments)
                {
                    price += adjustment.PriceAdjustmentUsePercentage
                        ? product.Price * adjustment.PriceAdjustment / 100
                        : adjustment.PriceAdjustment;
                }
            }
        }

        price = await ConvertPriceAsync(account, currency, price);
        return price < ManoManoDefaults.MinPrice
            ? (null, string.Format(CultureInfo.InvariantCulture, "The normalized price {0} {1} is below the minimum {2} {1}",
                price, platform.CurrencyCode, ManoManoDefaults.MinPrice))
            : (price, null);
    }

    /// <summary>
    /// Gets and normalizes the optional retail price
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="currency">Target currency</param>
    /// <param name="product">Product</param>
    /// <param name="price">Normalized selling price</param>
    /// <returns>Retail price or null when not applicable</returns>
    public virtual async Task<decimal?> GetRetailPriceAsync(ManoManoAccount account, Currency currency, Product product, decimal? price)
    {
        if (!account.SendRetailPrice || currency is null || product is null || price is null || product.OldPrice <= decimal.Zero)
        {
            return null;
        }

        var retailPrice = await ConvertPriceAsync(account, currency, product.OldPrice);
        return retailPrice > price.Value ? retailPrice : null;
    }

    /// <summary>
    /// Converts, marks up and rounds a price
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="currency">Target currency</param>
    /// <param name="price">Source primary-store currency amount</param>
    /// <returns>Rounded target currency amount</returns>
    protected virtual async Task<decimal> ConvertPriceAsync(ManoManoAccount account, Currency currency, decimal price)
    {
        price *= 1 + account.PriceMarkupPercent / 100;
        price = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, currency);
        return Math.Round(price, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Gets the calculated offer stock
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Product attribute combination</param>
    /// <param name="isCombinationRow">True when the offer is a combination offer</param>
    /// <returns>Non-negative stock</returns>
    public virtual async Task<int> GetStockAsync(ManoManoAccount account, Product product, ProductAttributeCombination combination, bool isCombinationRow)
    {
        if (!IsAvailable(product) || (isCombinationRow && combination is null))
        {
            return 0;
        }

        //always report the default stock when inventory is not tracked
        var stock = product.ManageInventoryMethod switch
        {
            ManageInventoryMethod.ManageStock => await _productService.GetTotalStockQuantityAsync(product),
            ManageInventoryMethod.ManageStockByAttributes => combination?.StockQuantity ?? 0,
            _ => account.DefaultStock
        };

        stock -= Math.Max(0, account.StockReserve);
        if (account.MaxStock > 0)
        {
            stock = Math.Min(stock, account.MaxStock);
        }
        return Math.Max(0, stock);
    }

    /// <summary>
    /// Converts the product weight to the account measure unit including the default weight fallback
    /// </summary>
    /// <param name="account">ManoMano account</param>
    /// <param name="product">Product or combination parent product</param>
    /// <returns>Weight in the configured offer measure unit</returns>
    public virtual async Task<decimal> GetWeightAsync(ManoManoAccount account, Product product)
    {
        var defaultWeight = account.DefaultWeight > decimal.Zero ? account.DefaultWeight : decimal.One;
        if (product is null || product.Weight <= decimal.Zero)
        {
            return defaultWeight;
        }

        var offerMeasureWeight = await _measureService.GetMeasureWeightBySystemKeywordAsync(ManoManoDefaults.OfferMeasureWeightSystemKeyword);
        if (offerMeasureWeight is null)
        {
            return defaultWeight;
        }

        var weight = Math.Round(await _measureService.ConvertFromPrimaryMeasureWeightAsync(product.Weight, offerMeasureWeight), 3, MidpointRounding.AwayFromZero);
        return weight > decimal.Zero ? weight : defaultWeight;
    }

    #endregion

    #endregion
}
