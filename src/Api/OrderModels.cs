/*
 * Describes, as plain classes, the JSON exchanged with the marketplace's order and catalogue
 * endpoints. Each property is bound to its snake_case key through Newtonsoft.Json's JsonProperty
 * attribute. OrderDto is the root of a read tree that nests line items, addresses, customer and
 * VAT data, while the request classes are filled by the caller and serialized outward. The classes
 * hold no logic and no shared state, so every check for missing or inconsistent data falls to the
 * code that reads or builds them. ShippingProduct is reused by both the shipping and refund
 * requests, so a change to it alters both payloads.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.ManoMano.Api;

#region Orders

/// <summary>
/// Order as read from the marketplace. Properties initialised with null! are non-nullable only to
/// the compiler. Newtonsoft.Json does not enforce nullable annotations, so a payload missing
/// status, order_reference, a price block, products or addresses leaves those properties null at
/// run time.
/// </summary>
public class OrderDto
{
    [JsonProperty("status")]
    public string Status { get; set; } = null!;

    [JsonProperty("order_reference")]
    public string OrderReference { get; set; } = null!;

    /// <summary>
    /// Nullable here but a plain long on the request classes, so copying it into a request needs an
    /// explicit value, and an unset request id is left at 0.
    /// </summary>
    [JsonProperty("seller_contract_id")]
    public long? SellerContractId { get; set; }

    /// <summary>
    /// Timestamps stay strings and nothing here parses them, so any comparison or date arithmetic
    /// needs its own parse step.
    /// </summary>
    [JsonProperty("created_at")]
    public string? CreatedAt { get; set; }

    [JsonProperty("status_updated_at")]
    public string? StatusUpdatedAt { get; set; }

    /// <summary>
    /// Totals come as a gross amount plus optional excluding-VAT and VAT parts; nothing here checks
    /// that the parts add up to the total.
    /// </summary>
    [JsonProperty("total_price")]
    public Money TotalPrice { get; set; } = null!;

    [JsonProperty("total_price_excluding_vat")]
    public Money? TotalPriceExcludingVat { get; set; }

    [JsonProperty("total_price_vat")]
    public Money? TotalPriceVat { get; set; }

    [JsonProperty("shipping_price")]
    public Money ShippingPrice { get; set; } = null!;

    [JsonProperty("shipping_price_excluding_vat")]
    public Money? ShippingPriceExcludingVat { get; set; }

    /// <summary>
    /// VAT rates arrive as strings, here as on the line items and in VatDto, so they must be parsed
    /// before any arithmetic.
    /// </summary>
    [JsonProperty("shipping_price_vat_rate")]
    public string? ShippingPriceVatRate { get; set; }

    [JsonProperty("products_price")]
    public Money ProductsPrice { get; set; } = null!;

    [JsonProperty("products_price_excluding_vat")]
    public Money? ProductsPriceExcludingVat { get; set; }

    [JsonProperty("products_price_vat")]
    public Money? ProductsPriceVat { get; set; }

    [JsonProperty("manomano_discount")]
    public Money? ManoManoDiscount { get; set; }

    [JsonProperty("seller_discount")]
    public Money? SellerDiscount { get; set; }

    [JsonProperty("shipping_discount")]
    public Money? ShippingDiscount { get; set; }

    [JsonProperty("total_discount")]
    public Money? TotalDiscount { get; set; }

    [JsonProperty("products")]
    public List<OrderProductDto> Products { get; set; } = null!;

    [JsonProperty("addresses")]
    public OrderAddresses Addresses { get; set; } = null!;

    [JsonProperty("customer")]
    public OrderCustomer? Customer { get; set; }

    /// <summary>
    /// A plain bool, so a missing is_mmf key reads as false and cannot be told apart from an
    /// explicit false; IsProfessional is nullable and keeps that difference.
    /// </summary>
    [JsonProperty("is_mmf")]
    public bool IsMmf { get; set; }

    [JsonProperty("is_professional")]
    public bool? IsProfessional { get; set; }

    [JsonProperty("billing_fiscal_number")]
    public string? BillingFiscalNumber { get; set; }

    [JsonProperty("vat")]
    public VatDto? Vat { get; set; }
}

/// <summary>
/// One order line. Every price field is optional, and several pairs overlap, such as Price and
/// ProductPrice or ShippingPrice and SumShippingPrice, so a consumer must choose which present
/// field to read and have a fallback when it is null.
/// </summary>
public class OrderProductDto
{
    /// <summary>
    /// Reads as 0 when the key is absent, since an int cannot be null.
    /// </summary>
    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    [JsonProperty("vat_rate")]
    public string? VatRate { get; set; }

    [JsonProperty("shipping_vat_rate")]
    public string? ShippingVatRate { get; set; }

    [JsonProperty("carrier")]
    public string? Carrier { get; set; }

    /// <summary>
    /// Optional on read, yet ShippingProduct declares its SKU non-nullable, so building shipping or
    /// refund lines from these values needs a null check.
    /// </summary>
    [JsonProperty("seller_sku")]
    public string? SellerSku { get; set; }

    [JsonProperty("price")]
    public Money? Price { get; set; }

    [JsonProperty("price_excluding_vat")]
    public Money? PriceExcludingVat { get; set; }

    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("product_title")]
    public string? ProductTitle { get; set; }

    [JsonProperty("shipping_price")]
    public Money? ShippingPrice { get; set; }

    [JsonProperty("sum_shipping_price")]
    public Money? SumShippingPrice { get; set; }

    [JsonProperty("shipping_price_excluding_vat")]
    public Money? ShippingPriceExcludingVat { get; set; }

    [JsonProperty("product_price")]
    public Money? ProductPrice { get; set; }

    [JsonProperty("product_price_excluding_vat")]
    public Money? ProductPriceExcludingVat { get; set; }

    [JsonProperty("total_price")]
    public Money? TotalPrice { get; set; }

    [JsonProperty("total_price_excluding_vat")]
    public Money? TotalPriceExcludingVat { get; set; }

    [JsonProperty("shipped_from")]
    public ShippedFrom? ShippedFrom { get; set; }
}

public class ShippedFrom
{
    [JsonProperty("country")]
    public string? Country { get; set; }

    [JsonProperty("warehouse_slug")]
    public string? WarehouseSlug { get; set; }
}

/// <summary>
/// Shipping and billing carry null! like the order's other required fields, while Relay is
/// nullable, so code that uses it must handle null.
/// </summary>
public class OrderAddresses
{
    [JsonProperty("shipping")]
    public AddressDto Shipping { get; set; } = null!;

    [JsonProperty("billing")]
    public AddressDto Billing { get; set; } = null!;

    [JsonProperty("relay")]
    public AddressDto? Relay { get; set; }
}

/// <summary>
/// AddressLine1, City and ZipCode still read as null if their keys are missing. The remaining
/// fields, including both the country name and the ISO form, are optional.
/// </summary>
public class AddressDto
{
    [JsonProperty("phone")]
    public string? Phone { get; set; }

    [JsonProperty("email")]
    public string? Email { get; set; }

    [JsonProperty("firstname")]
    public string? FirstName { get; set; }

    [JsonProperty("lastname")]
    public string? LastName { get; set; }

    [JsonProperty("company")]
    public string? Company { get; set; }

    [JsonProperty("address_line1")]
    public string AddressLine1 { get; set; } = null!;

    [JsonProperty("address_line2")]
    public string? AddressLine2 { get; set; }

    [JsonProperty("address_line3")]
    public string? AddressLine3 { get; set; }

    [JsonProperty("city")]
    public string City { get; set; } = null!;

    [JsonProperty("zipcode")]
    public string ZipCode { get; set; } = null!;

    [JsonProperty("country")]
    public string? Country { get; set; }

    [JsonProperty("country_iso")]
    public string? CountryIso { get; set; }
}

public class OrderCustomer
{
    [JsonProperty("firstname")]
    public string? FirstName { get; set; }

    [JsonProperty("lastname")]
    public string? LastName { get; set; }
}

/// <summary>
/// The bool? flags stay null when their key is absent, so code must decide explicitly whether null
/// counts as false.
/// </summary>
public class VatDto
{
    [JsonProperty("eori_number")]
    public string? EoriNumber { get; set; }

    [JsonProperty("intraco_vat_number")]
    public string? IntracoVatNumber { get; set; }

    [JsonProperty("invoice_fiscal_number")]
    public string? InvoiceFiscalNumber { get; set; }

    [JsonProperty("is_b2b")]
    public bool? IsB2b { get; set; }

    [JsonProperty("local_vat_number")]
    public string? LocalVatNumber { get; set; }

    [JsonProperty("recipient_code")]
    public string? RecipientCode { get; set; }

    [JsonProperty("subjected_to_vat")]
    public bool? SubjectedToVat { get; set; }

    [JsonProperty("vat_rate")]
    public string? VatRate { get; set; }

    [JsonProperty("vat_liability")]
    public string? VatLiability { get; set; }

    [JsonProperty("invoice_liability")]
    public string? InvoiceLiability { get; set; }
}

#endregion

#region Order actions

/// <summary>
/// Carries only the pair that identifies an order. ShippingRequest and RefundRequest repeat the
/// same pair before adding their own product lines.
/// </summary>
public class OrderActionRequest
{
    [JsonProperty("order_reference")]
    public string OrderReference { get; set; } = null!;

    [JsonProperty("seller_contract_id")]
    public long SellerContractId { get; set; }
}

/// <summary>
/// Carrier and the tracking fields are optional, but Products is never created here, so the caller
/// must assign a list before sending.
/// </summary>
public class ShippingRequest
{
    [JsonProperty("carrier")]
    public string? Carrier { get; set; }

    [JsonProperty("order_reference")]
    public string OrderReference { get; set; } = null!;

    [JsonProperty("seller_contract_id")]
    public long SellerContractId { get; set; }

    [JsonProperty("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonProperty("tracking_url")]
    public string? TrackingUrl { get; set; }

    [JsonProperty("products")]
    public List<ShippingProduct> Products { get; set; } = null!;
}

/// <summary>
/// Line shape shared by shipping and refund requests, pairing a seller SKU with a quantity.
/// </summary>
public class ShippingProduct
{
    [JsonProperty("seller_sku")]
    public string SellerSku { get; set; } = null!;

    [JsonProperty("quantity")]
    public int Quantity { get; set; }
}

/// <summary>
/// RefundShippingFees defaults to false and stays false unless the caller sets it; Products and
/// RefundReason must be assigned, as nothing here fills them.
/// </summary>
public class RefundRequest
{
    [JsonProperty("order_reference")]
    public string OrderReference { get; set; } = null!;

    [JsonProperty("seller_contract_id")]
    public long SellerContractId { get; set; }

    [JsonProperty("products")]
    public List<ShippingProduct> Products { get; set; } = null!;

    [JsonProperty("refund_reason")]
    public string RefundReason { get; set; } = null!;

    [JsonProperty("refund_shipping_fees")]
    public bool RefundShippingFees { get; set; }
}

#endregion

#region Catalog

public class EanSearchRequest
{
    [JsonProperty("ean")]
    public string Ean { get; set; } = null!;

    [JsonProperty("locale")]
    public string? Locale { get; set; }
}

/// <summary>
/// Content is nullable, so a reply without the key must be handled separately from an empty list.
/// </summary>
public class EanSearchResponse
{
    [JsonProperty("content")]
    public List<EanSearchResult>? Content { get; set; }
}

public class EanSearchResult
{
    [JsonProperty("ean")]
    public string? Ean { get; set; }

    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("locale")]
    public string? Locale { get; set; }

    /// <summary>
    /// Mmid and IsPublishable are both nullable, so a result can come back without an identifier or
    /// a publish status.
    /// </summary>
    [JsonProperty("mmid")]
    public long? Mmid { get; set; }

    [JsonProperty("is_publishable")]
    public bool? IsPublishable { get; set; }

    [JsonProperty("publishable_error_message")]
    public string? PublishableErrorMessage { get; set; }
}

#endregion
