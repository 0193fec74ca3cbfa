// Stands in for the ManoMano marketplace API (a server that can't be had here): the HTTP endpoints, answered from the in-memory state.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ManoManoApi;

public static class ManoManoEndpoints
{
    public const string ApiKeyHeader = "Mano-Api-Key";
    static readonly string[] Cancelled = { "REFUSED", "REFUNDING", "REFUNDED" }, Pending = { "PENDING" }, Preparation = { "PREPARATION" };
    static readonly JsonSerializerOptions Out = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly object[] None = Array.Empty<object>();

    public static void Map(WebApplication app, ManoManoApiState state)
    {
        void Route(string method, string path, bool queryContract, Func<HttpRequest, StubSeller, JsonNode, IResult> handler) =>
            app.MapMethods(path, new[] { method }, (HttpRequest req) => Guarded(req, state, queryContract, handler));
        Route("GET", "/v1/orders", true, (req, s, _) => ListOrders(req, state, s));
        Route("GET", "/v1/orders/{reference}", true, (req, s, _) => state.FindOrder(s.SellerContractId, (string)req.RouteValues["reference"]) is { } order
            ? Json(new { content = order.Data }) : Error(404, "ORDER_NOT_FOUND", $"Order {req.RouteValues["reference"]} not found for contract {s.SellerContractId}."));
        Route("POST", "/v1/orders/acceptances", false, (_, s, body) => Bulk(state, s, body, (o, _) => Move(o, Pending, "PREPARATION")));
        Route("POST", "/v1/orders/refusals", false, (_, s, body) => Bulk(state, s, body, (o, _) => Move(o, Pending, "REFUSED")));
        Route("POST", "/v1/orders/shippings", false, (_, s, body) => Bulk(state, s, body, (o, item) =>
            CheckProducts(o, item) ?? Move(o, Preparation, "SHIPPED", () => RecordShipping(o, item))));
        Route("POST", "/v1/refunds", false, (_, s, body) => Bulk(state, s, body, (o, item) => Cancelled.Contains(o.Status)
            ? ItemError(409, "ORDER_ALREADY_CANCELLED", $"Order {o.Reference} is {o.Status}.")
            : CheckProducts(o, item) ?? Move(o, null, "REFUNDING", () => o.Refunds.Add(item.DeepClone().AsObject()))));
        Route("POST", "/v1/listings/eans/platform-products", true, (_, _, body) => body is not JsonArray searches
            ? Error(400, "INVALID_BODY", "Expected a list of {ean, locale}.")
            : Json(new { content = searches.OfType<JsonObject>().SelectMany(search =>
            {
                var same = state.PlatformProducts.Where(p => p.Ean == ((string)search["ean"])?.Trim()).ToList();
                var local = same.Where(p => string.Equals(p.Locale, (string)search["locale"], StringComparison.OrdinalIgnoreCase)).ToList();
                return local.Any() ? local : same; // an unknown locale falls back to every locale
            }).Select(p => new { ean = p.Ean, title = p.Title, locale = p.Locale, mmid = p.Mmid, is_publishable = p.IsPublishable, publishable_error_message = p.PublishableErrorMessage }) }));
        Route("PUT", "/v2/offers", true, (_, s, body) => PutOffers(state, s, body));
        Route("GET", "/v2/offers/info", true, (req, s, _) => OffersInfo(req, state, s));
        Route("PATCH", "/v2/offers", false, (_, s, body) => PatchOffers(state, s, body));
        app.MapFallback((HttpRequest req) => Error(404, "NOT_FOUND", $"No endpoint for {req.Method} {req.Path}."));
    }

    // serialized at once, while the state lock is still held
    static IResult Json(object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, Out), "application/json", System.Text.Encoding.UTF8, status);

    static IResult Error(int status, string code, string message) =>
        Json(new { error = new { app_code = code, message }, requestId = Guid.NewGuid().ToString() }, status);

    static JsonObject ItemError(int status, string code, string message) =>
        new() { ["http_code"] = status, ["error"] = new JsonObject { ["app_code"] = code, ["message"] = message } };

    static decimal? Dec(JsonNode node) => node switch
    {
        JsonValue v when v.TryGetValue<decimal>(out var d) => d,
        JsonValue v when v.TryGetValue<string>(out var s) && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) => p,
        _ => null
    };

    static (List<T> rows, object pagination) Page<T>(HttpRequest req, List<T> all, string limitName)
    {
        int Int(string name, int fallback) => int.TryParse(req.Query[name], out var i) && i > 0 ? i : fallback;
        int page = Int("page", 1), limit = Int(limitName, 50), pages = Math.Max(1, (all.Count + limit - 1) / limit);
        string Link(int p) => $"{req.Path}?" + string.Join("&", req.Query.Where(q => q.Key != "page").Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value.ToString())}").Append($"page={p}"));
        return (all.Skip((page - 1) * limit).Take(limit).ToList(), new
        {
            items = all.Count, limit, page, pages,
            links = new { first = Link(1), last = Link(pages), next = page < pages ? Link(page + 1) : null, previous = page > 1 ? Link(page - 1) : null }
        });
    }

    static IResult Forbidden(StubSeller seller, long contract) => contract == seller.SellerContractId ? null
        : Error(403, "FORBIDDEN_SELLER_CONTRACT", $"Seller contract {contract} is not accessible with this API key.");

    // API key (401), sellerContractId query parameter when asked (400/403), JSON body (400); the handler runs under the state lock
    static async Task<IResult> Guarded(HttpRequest req, ManoManoApiState state, bool queryContract, Func<HttpRequest, StubSeller, JsonNode, IResult> handler)
    {
        var key = req.Headers[ApiKeyHeader].ToString().Trim();
        if (key.Length == 0)
            return Error(401, "MISSING_API_KEY", $"The {ApiKeyHeader} header is required.");
        StubSeller seller;
        lock (state.Sync)
            seller = state.Sellers.FirstOrDefault(s => s.ApiKey == key);
        if (seller is null)
            return Error(401, "SELLER_ACCOUNT_NOT_FOUND", "No seller account matches this API key.");
        long contract = 0;
        if (queryContract && !long.TryParse(req.Query["sellerContractId"], out contract))
            return Error(400, "INVALID_SELLER_CONTRACT_ID", "The sellerContractId query parameter is required and must be a number.");
        if (queryContract && Forbidden(seller, contract) is { } forbidden)
            return forbidden;
        JsonNode body = null;
        var text = await new StreamReader(req.Body).ReadToEndAsync();
        try { body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
        catch (JsonException e) { return Error(400, "INVALID_JSON", e.Message); }
        lock (state.Sync)
            return handler(req, seller, body);
    }

    static IResult ListOrders(HttpRequest req, ManoManoApiState state, StubSeller seller)
    {
        var orders = state.Orders.Where(o => o.SellerContractId == seller.SellerContractId);
        var from = req.Query["statusUpdatedFrom"].ToString();
        var since = DateTimeOffset.MinValue;
        if (from.Length > 0 && !DateTimeOffset.TryParse(from, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out since))
            return Error(400, "INVALID_DATE", "statusUpdatedFrom must look like yyyy-MM-ddTHH:mm:ssZ.");
        if (from.Length > 0)
            orders = orders.Where(o => o.StatusUpdatedAt >= since);
        var statuses = req.Query["status"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (statuses.Length > 0)
            orders = orders.Where(o => statuses.Contains(o.Status, StringComparer.OrdinalIgnoreCase));
        var (rows, pagination) = Page(req, orders.OrderBy(o => o.StatusUpdatedAt).ToList(), "requestedLimit");
        return Json(new { content = rows.Select(o => o.Data), pagination });
    }

    // one result per item; the whole request is forbidden when an item names another contract
    static IResult Bulk(ManoManoApiState state, StubSeller seller, JsonNode body, Func<StubOrder, JsonObject, JsonObject> action)
    {
        if (body is not JsonArray items || items.Any(i => i is not JsonObject))
            return Error(400, "INVALID_BODY", "Expected a list of order actions.");
        foreach (var item in items)
            if (Dec(item["seller_contract_id"]) is not { } contract)
                return Error(400, "INVALID_BODY", "Each item needs a numeric seller_contract_id.");
            else if (Forbidden(seller, (long)contract) is { } forbidden)
                return forbidden;
        return Json(new { content = items.Select(item =>
        {
            var reference = (string)item["order_reference"];
            var order = state.FindOrder(seller.SellerContractId, reference);
            var result = order is null ? ItemError(404, "ORDER_NOT_FOUND", $"Order {reference} not found for contract {seller.SellerContractId}.") : action(order, item.AsObject());
            return new { order_reference = reference, seller_contract_id = seller.SellerContractId, result };
        }).ToList() });
    }

    static JsonObject Move(StubOrder order, string[] from, string to, Action record = null)
    {
        if (from is not null && !from.Contains(order.Status))
            return ItemError(409, "INVALID_ORDER_STATUS", $"Order {order.Reference} is {order.Status}; expected {string.Join(" or ", from)}.");
        record?.Invoke();
        order.SetStatus(to);
        return new JsonObject { ["http_code"] = 200 };
    }

    // each listed product must be an order line with at least that quantity
    static JsonObject CheckProducts(StubOrder order, JsonObject item)
    {
        foreach (var product in item["products"]?.AsArray() ?? new JsonArray())
        {
            var sku = (string)product?["seller_sku"];
            var quantity = (int?)Dec(product?["quantity"]) ?? 0;
            var line = order.Data["products"]?.AsArray().FirstOrDefault(l => (string)l?["seller_sku"] == sku);
            if (line is null || quantity <= 0 || quantity > ((int?)Dec(line["quantity"]) ?? 0))
                return ItemError(400, "INVALID_PRODUCT", $"Product {sku} x{quantity} does not match a line of order {order.Reference}.");
        }
        return null;
    }

    static void RecordShipping(StubOrder order, JsonObject item)
    {
        order.Shippings.Add(item.DeepClone().AsObject());
        var skus = item["products"]?.AsArray().Select(p => (string)p?["seller_sku"]).ToList() ?? new();
        foreach (var line in order.Data["products"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            if (skus.Count == 0 || skus.Contains((string)line["seller_sku"]))
                line["carrier"] = (string)item["carrier"];
        order.Data["tracking_number"] = (string)item["tracking_number"];
        order.Data["tracking_url"] = (string)item["tracking_url"];
    }

    static IResult PutOffers(ManoManoApiState state, StubSeller seller, JsonNode body) => body is not JsonArray offers
        ? Error(400, "INVALID_BODY", "Expected a list of offers.")
        : Json(new { transaction_id = Guid.NewGuid().ToString(), content = offers.Select(node =>
        {
            var sku = ((string)node?["sku"])?.Trim();
            var known = state.FindOffer(seller.SellerContractId, sku);
            var ean = ((string)node?["ean"])?.Trim() is { Length: > 0 } sent ? sent : known?.Ean;
            var product = state.PlatformProducts.FirstOrDefault(p => p.Ean == ean);
            var (code, message) = string.IsNullOrEmpty(sku) ? ("missing_sku", "The sku is required.")
                : string.IsNullOrEmpty(ean) ? ("missing_ean", $"Offer {sku} is unknown and has no ean.")
                : product is null ? ("ean_not_found", $"No platform product has the ean {ean}.")
                : !product.IsPublishable ? ("product_not_publishable", product.PublishableErrorMessage ?? "The product cannot be published.")
                : default((string, string));
            if (code is not null)
                return new { sku, response = new { status = 400, reason_phrase = "Bad Request" }, offer = (object)null, warnings = None, errors = new object[] { new { code, message } } };

            var offer = known ?? new StubOffer { SellerContractId = seller.SellerContractId, Sku = sku };
            offer.Ean = ean;
            offer.Stock = (int?)Dec(node["stock"]) ?? 0;
            offer.Price = Dec(node["pricing"]?["price_vat_included"]) ?? 0;
            offer.RetailPrice = Dec(node["pricing"]?["retail_price_vat_included"]);
            offer.Shipping = node["shipping"]?.DeepClone();
            offer.Packaging = node["packaging"]?.DeepClone();
            offer.IdMe = product.Mmid;
            offer.IdMeLink = $"/p/{Regex.Replace(product.Title?.ToLowerInvariant() ?? "product", "[^a-z0-9]+", "-").Trim('-')}-{product.Mmid}";
            offer.Refresh();
            if (known is null)
                state.Offers.Add(offer);
            return new
            {
                sku, response = new { status = known is null ? 201 : 200, reason_phrase = known is null ? "Created" : "OK" },
                offer = (object)new
                {
                    sku, stock = offer.Stock, is_online = offer.IsOnline,
                    inactive_reasons = offer.InactiveReasons.Select(r => new { reason = r, created_at = ManoManoApiState.FormatDate(offer.UpdatedAtUtc) }),
                    pricing = node["pricing"]?.DeepClone(), shipping = offer.Shipping?.DeepClone(), packaging = offer.Packaging?.DeepClone()
                },
                warnings = None, errors = None
            };
        }).ToList() });

    static IResult OffersInfo(HttpRequest req, ManoManoApiState state, StubSeller seller)
    {
        var skus = req.Query["skus"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // offersType=full lists the offers that are not online; both callers read its rows as not visible
        var full = string.Equals(req.Query["offersType"], "full", StringComparison.OrdinalIgnoreCase);
        var (rows, pagination) = Page(req, state.Offers
            .Where(o => o.SellerContractId == seller.SellerContractId && (skus.Length == 0 || skus.Contains(o.Sku)) && full != o.IsOnline)
            .OrderBy(o => o.Sku, StringComparer.Ordinal).ToList(), "limit");
        return Json(new
        {
            pagination,
            content = rows.Select(o => new { sku = o.Sku, status = o.Status, price = o.Price, stock = o.Stock, errors = None, id_me = o.IdMe, id_me_link = o.IdMeLink })
        });
    }

    // another seller's contract -> 403 (nothing applied); a contract nobody holds -> invalid_contracts
    static IResult PatchOffers(ManoManoApiState state, StubSeller seller, JsonNode body)
    {
        if (body?["content"] is not JsonArray contracts || contracts.Any(c => c is not JsonObject || Dec(c["seller_contract_id"]) is null))
            return Error(400, "INVALID_BODY", "Expected {\"content\":[{\"seller_contract_id\",\"items\":[...]}]}.");
        var ids = contracts.Select(c => (long)Dec(c["seller_contract_id"])!.Value).ToList();
        foreach (var id in ids.Where(id => state.Sellers.Any(s => s.SellerContractId == id)))
            if (Forbidden(seller, id) is { } forbidden)
                return forbidden;
        var errors = new List<object>();
        foreach (var entry in contracts.Where((_, i) => ids[i] == seller.SellerContractId))
        {
            var itemErrors = new List<object>();
            foreach (var item in entry["items"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                var sku = (string)item["sku"];
                var offer = state.FindOffer(seller.SellerContractId, sku);
                var price = Dec(item["price"]?["price_vat_included"]);
                var retail = Dec(item["price"]?["retail_price_vat_included"]);
                var stock = (int?)Dec(item["stock"]?["quantity"]);
                var (code, message) = offer is null ? ("offer_not_found", $"Offer {sku} was not found.")
                    : price <= 0 ? ("invalid_price", "The price must be greater than zero.")
                    : stock < 0 ? ("invalid_stock", "The stock cannot be negative.")
                    : (price ?? offer.Price) == offer.Price && (retail ?? offer.RetailPrice) == offer.RetailPrice && (stock ?? offer.Stock) == offer.Stock
                        ? ("unchanged_offer", $"Offer {sku} has no changes.") : default((string, string));
                if (code is not null)
                {
                    itemErrors.Add(new { sku, message, api_error_code = code });
                    continue;
                }
                (offer.Price, offer.RetailPrice, offer.Stock) = (price ?? offer.Price, retail ?? offer.RetailPrice, stock ?? offer.Stock);
                offer.Refresh();
            }
            if (itemErrors.Any())
                errors.Add(new { seller_contract_id = seller.SellerContractId, errors = itemErrors });
        }
        return Json(new { content = new { request_id = Guid.NewGuid().ToString(), errors, invalid_contracts = ids.Where(id => id != seller.SellerContractId).Distinct() } });
    }
}
