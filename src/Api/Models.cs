/*
 * Plain data types that Newtonsoft.Json maps to and from the marketplace API's JSON, each property
 * bound to its snake_case field by JsonProperty. They fall into groups: error envelopes and
 * per-order bulk results, the offer PUT payload and its per-SKU outcome, paged offer listings,
 * price and stock updates grouped by seller contract, and order list and pagination wrappers.
 * Response fields are mostly nullable, so a field missing from the JSON is read as null rather
 * than failing. Parts whose shape is not fixed here are held as raw JToken. The only logic is the
 * computed success and message members, which JsonIgnore keeps out of the JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.ManoMano.Api;

#region General

/// <summary>
/// Top-level error body; the detail sits under the "error" key.
/// </summary>
public class ErrorResponse
{
    [JsonProperty("error")]
    public ErrorDetail? Error { get; set; }
}

public class ErrorDetail
{
    [JsonProperty("app_code")]
    public string? AppCode { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Held as a raw JToken so an object, array or scalar context all deserialize without a fixed
    /// type.
    /// </summary>
    [JsonProperty("context")]
    public JToken? Context { get; set; }
}

public class MessageResponse
{
    [JsonProperty("message")]
    public string? Message { get; set; }

    [JsonProperty("request_id")]
    public string? RequestId { get; set; }
}

/// <summary>
/// Wrapper for bulk order operations that return one result per order reference.
/// </summary>
public class BulkResultResponse
{
    [JsonProperty("content")]
    public List<BulkResultItem>? Content { get; set; }
}

public class BulkResultItem
{
    [JsonProperty("order_reference")]
    public string? OrderReference { get; set; }

    [JsonProperty("seller_contract_id")]
    public long? SellerContractId { get; set; }

    [JsonProperty("result")]
    public BulkResult? Result { get; set; }

    /// <summary>
    /// Success when there is no error object, or when one is present but the HTTP code is 2xx and
    /// its message is blank. Example: Result null gives success; HttpCode 204 with an empty error
    /// message gives success; HttpCode 400 with an error gives failure; a null HttpCode with an
    /// error also fails, because the pattern test on null is false.
    /// </summary>
    [JsonIgnore]
    public bool IsSuccess => Result?.Error == null || (Result.HttpCode is >= 200 and < 300 && string.IsNullOrWhiteSpace(Result.Error.Message));

    /// <summary>
    /// When IsSuccess is false, Result and Error are both non-null, which the null-forgiving
    /// operators rely on. The output is "[AppCode] Message", or just the message when AppCode is
    /// blank. Trim drops the trailing space when Message is empty, so AppCode "E1" with a null
    /// message gives "[E1]".
    /// </summary>
    [JsonIgnore]
    public string? ErrorMessage => IsSuccess
        ? null
        : $"{(string.IsNullOrWhiteSpace(Result?.Error?.AppCode) ? string.Empty : $"[{Result!.Error!.AppCode}] ")}{Result!.Error!.Message}".Trim();
}

public class BulkResult
{
    [JsonProperty("http_code")]
    public int? HttpCode { get; set; }

    [JsonProperty("error")]
    public ErrorDetail? Error { get; set; }
}

#endregion

#region Offer PUT

/// <summary>
/// One offer in the offer PUT body. Stock is a non-nullable int, so an unset value is sent as 0.
/// </summary>
public class OfferRequest
{
    [JsonProperty("sku")]
    public string? Sku { get; set; }

    [JsonProperty("ean")]
    public string? Ean { get; set; }

    [JsonProperty("stock")]
    public int Stock { get; set; }

    [JsonProperty("pricing")]
    public OfferPricing? Pricing { get; set; }

    [JsonProperty("shipping")]
    public OfferShipping? Shipping { get; set; }

    [JsonProperty("packaging")]
    public OfferPackaging? Packaging { get; set; }
}

public class OfferPricing
{
    [JsonProperty("price_vat_included")]
    public decimal PriceVatIncluded { get; set; }

    /// <summary>
    /// The retail price and the eco participation are nullable. The selling price above is not, so
    /// it is always set to a number, 0 by default.
    /// </summary>
    [JsonProperty("retail_price_vat_included")]
    public decimal? RetailPriceVatIncluded { get; set; }

    [JsonProperty("eco_participation")]
    public decimal? EcoParticipation { get; set; }
}

public class OfferShipping
{
    [JsonProperty("display_weight")]
    public decimal DisplayWeight { get; set; }

    [JsonProperty("carrier_grid")]
    public List<OfferCarrierGrid>? CarrierGrid { get; set; }
}

/// <summary>
/// One carrier entry with a minimum and maximum shipping time.
/// </summary>
public class OfferCarrierGrid
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("shipping_time_min")]
    public int ShippingTimeMin { get; set; }

    [JsonProperty("shipping_time_max")]
    public int ShippingTimeMax { get; set; }
}

/// <summary>
/// Order quantity rules: the smallest quantity and the step between allowed quantities.
/// </summary>
public class OfferPackaging
{
    [JsonProperty("min_quantity")]
    public int MinQuantity { get; set; }

    [JsonProperty("increment")]
    public int Increment { get; set; }
}

public class PutOffersResponse
{
    [JsonProperty("transaction_id")]
    public string? TransactionId { get; set; }

    [JsonProperty("content")]
    public List<PutOfferResult>? Content { get; set; }
}

/// <summary>
/// Per-SKU outcome of an offer PUT: a status code, the resulting offer state, and separate warning
/// and error lists.
/// </summary>
public class PutOfferResult
{
    [JsonProperty("sku")]
    public string? Sku { get; set; }

    [JsonProperty("response")]
    public PutOfferStatus? Response { get; set; }

    [JsonProperty("offer")]
    public PutOfferState? Offer { get; set; }

    [JsonProperty("warnings")]
    public List<OfferMessage>? Warnings { get; set; }

    [JsonProperty("errors")]
    public List<OfferMessage>? Errors { get; set; }
}

public class PutOfferStatus
{
    [JsonProperty("status")]
    public int Status { get; set; }

    [JsonProperty("reason_phrase")]
    public string? ReasonPhrase { get; set; }
}

/// <summary>
/// Pricing, shipping and packaging come back as raw JToken, so their echoed structure is not bound
/// to the request types above.
/// </summary>
public class PutOfferState
{
    [JsonProperty("sku")]
    public string? Sku { get; set; }

    [JsonProperty("stock")]
    public int? Stock { get; set; }

    [JsonProperty("is_online")]
    public bool? IsOnline { get; set; }

    [JsonProperty("inactive_reasons")]
    public List<InactiveReason>? InactiveReasons { get; set; }

    [JsonProperty("pricing")]
    public JToken? Pricing { get; set; }

    [JsonProperty("shipping")]
    public JToken? Shipping { get; set; }

    [JsonProperty("packaging")]
    public JToken? Packaging { get; set; }
}

public class InactiveReason
{
    [JsonProperty("reason")]
    public string? Reason { get; set; }

    /// <summary>
    /// Kept as the raw string; no date parsing happens here.
    /// </summary>
    [JsonProperty("created_at")]
    public string? CreatedAt { get; set; }
}

public class OfferMessage
{
    [JsonProperty("code")]
    public string? Code { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Same formatting as BulkResultItem.ErrorMessage: Code "E1" and Message "bad" give "[E1] bad";
    /// a blank Code gives just "bad".
    /// </summary>
    public override string ToString() => $"{(string.IsNullOrWhiteSpace(Code) ? string.Empty : $"[{Code}] ")}{Message}".Trim();
}

#endregion

#region Offer GET

/// <summary>
/// One page of offers from the offer listing, together with its paging data.
/// </summary>
public class OfferInfoResponse
{
    [JsonProperty("pagination")]
    public Pagination? Pagination { get; set; }

    [JsonProperty("content")]
    public List<OfferInfo>? Content { get; set; }
}

public class OfferInfo
{
    [JsonProperty("sku")]
    public string? Sku { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("price")]
    public decimal? Price { get; set; }

    [JsonProperty("stock")]
    public int? Stock { get; set; }

    [JsonProperty("errors")]
    public List<string>? Errors { get; set; }

    [JsonProperty("id_me")]
    public long? IdMe { get; set; }

    [JsonProperty("id_me_link")]
    public string? IdMeLink { get; set; }

    [JsonProperty("carrier")]
    public string? Carrier { get; set; }

    /// <summary>
    /// Both carrier grid fields stay as JToken because their shape is not modelled here.
    /// </summary>
    [JsonProperty("carrier_grid")]
    public JToken? CarrierGrid { get; set; }

    [JsonProperty("shipping_time")]
    public string? ShippingTime { get; set; }

    [JsonProperty("shipping_time_carrier_grid")]
    public JToken? ShippingTimeCarrierGrid { get; set; }
}

#endregion

#region Offer UPDATE

/// <summary>
/// Update body: items are grouped under the seller contract they belong to.
/// </summary>
public class OfferUpdateRequest
{
    [JsonProperty("content")]
    public List<OfferUpdateContract>? Content { get; set; }
}

public class OfferUpdateContract
{
    [JsonProperty("seller_contract_id")]
    public long SellerContractId { get; set; }

    [JsonProperty("items")]
    public List<OfferUpdateItem>? Items { get; set; }
}

public class OfferUpdateItem
{
    [JsonProperty("sku")]
    public string? Sku { get; set; }

    /// <summary>
    /// Price and stock are separate nullable objects, so one item can carry either or both.
    /// </summary>
    [JsonProperty("price")]
    public OfferUpdatePrice? Price { get; set; }

    [JsonProperty("stock")]
    public OfferUpdateStock? Stock { get; set; }
}

public class OfferUpdatePrice
{
    [JsonProperty("price_vat_included")]
    public decimal PriceVatIncluded { get; set; }

    [JsonProperty("retail_price_vat_included")]
    public decimal? RetailPriceVatIncluded { get; set; }
}

public class OfferUpdateStock
{
    [JsonProperty("quantity")]
    public int Quantity { get; set; }
}

/// <summary>
/// null! only quiets nullable warnings. If the JSON has no "content", this property is still null
/// at runtime.
/// </summary>
public class OfferUpdateResponse
{
    [JsonProperty("content")]
    public OfferUpdateResult Content { get; set; } = null!;
}

public class OfferUpdateResult
{
    [JsonProperty("request_id")]
    public string? RequestId { get; set; }

    [JsonProperty("errors")]
    public List<OfferUpdateContractErrors>? Errors { get; set; }

    /// <summary>
    /// Seller contract ids that were rejected as a whole, apart from the per-SKU errors in Errors.
    /// </summary>
    [JsonProperty("invalid_contracts")]
    public List<long>? InvalidContracts { get; set; }
}

/// <summary>
/// Errors grouped by contract, each entry listing the failing SKUs with a message and an API error
/// code.
/// </summary>
public class OfferUpdateContractErrors
{
    [JsonProperty("seller_contract_id")]
    public long? SellerContractId { get; set; }

    [JsonProperty("errors")]
    public List<OfferUpdateError>? Errors { get; set; }
}

public class OfferUpdateError
{
    [JsonProperty("sku")]
    public string? Sku { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    [JsonProperty("api_error_code")]
    public string? ApiErrorCode { get; set; }
}

#endregion

#region Orders

public class OrderListResponse
{
    [JsonProperty("content")]
    public List<OrderDto>? Content { get; set; }

    [JsonProperty("pagination")]
    public Pagination? Pagination { get; set; }
}

public class OrderResponse
{
    [JsonProperty("content")]
    public OrderDto? Content { get; set; }
}

/// <summary>
/// Every paging field is nullable, so a response with partial or missing paging data still
/// deserializes.
/// </summary>
public class Pagination
{
    [JsonProperty("items")]
    public int? Items { get; set; }

    [JsonProperty("limit")]
    public int? Limit { get; set; }

    [JsonProperty("page")]
    public int? Page { get; set; }

    [JsonProperty("pages")]
    public int? Pages { get; set; }

    [JsonProperty("links")]
    public PaginationLinks? Links { get; set; }
}

/// <summary>
/// Links stay as strings, exactly as returned; nothing here builds or checks URLs.
/// </summary>
public class PaginationLinks
{
    [JsonProperty("first")]
    public string? First { get; set; }

    [JsonProperty("goto")]
    public string? Goto { get; set; }

    [JsonProperty("last")]
    public string? Last { get; set; }

    [JsonProperty("next")]
    public string? Next { get; set; }

    [JsonProperty("previous")]
    public string? Previous { get; set; }
}

/// <summary>
/// Amount and currency are both nullable, so a partly filled amount still deserializes.
/// </summary>
public class Money
{
    [JsonProperty("amount")]
    public decimal? Amount { get; set; }

    [JsonProperty("currency")]
    public string? Currency { get; set; }
}

#endregion
