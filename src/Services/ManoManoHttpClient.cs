using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// HTTP client for the ManoMano Marketplace API.
/// </summary>
/// <remarks>
/// Asynchronous, cancellable, uses a long-lived <see cref="HttpClient"/> with per-request
/// timeouts. Idempotent requests (GET) are retried on transient failures (network, timeout, 5xx) with
/// exponential backoff; POST-type mutations are sent once to avoid duplicate processing. HTTP 429 is retried
/// using the Retry-After header when the wait is short, otherwise surfaced to the caller as a quota error.
/// </remarks>
public class ManoManoHttpClient
{
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        // Do not auto-convert date-looking strings
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    protected readonly ISettingService _settingService;
    private bool? _showDebugInfo;

    public ManoManoHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ISettingService settingService)
    {
        //infinite timeout: per-request timeouts are enforced through linked CancellationTokenSources
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        //add application name and version to quickly identify the platform requests
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(ManoManoDefaults.UserAgent);
        httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _settingService = settingService;
    }

    #region Utilities

    /// <summary>
    /// Masks an API key for logging purposes (keeps the last four characters).
    /// </summary>
    public static string MaskApiKey(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return string.Empty;

        apiKey = apiKey.Trim();

        return apiKey.Length <= 8 ? "****" : $"****{apiKey[^4..]}";
    }

    /// <summary>
    /// Reads the "show debug info" flag (loaded once and cached for the lifetime of this client).
    /// </summary>
    protected async Task<bool> IsDebugEnabledAsync()
    {
        _showDebugInfo ??= (await _settingService.LoadSettingAsync<ManoManoMarketplaceSettings>()).showDebugInfo;

        return _showDebugInfo.Value;
    }

    /// <summary>
    /// Gets the suggested retry delay declared by the server (Retry-After header) if any.
    /// </summary>
    protected static TimeSpan? GetRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response?.Headers.RetryAfter;

        if (retryAfter?.Delta is { } delta)
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;

        if (retryAfter?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;

            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
        }

        return null;
    }

    /// <summary>
    /// Builds a query string from the given query parameters.
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        var parameters = query?
            .Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => parameter.Key + "=" + Uri.EscapeDataString(parameter.Value).Replace("%20", "+"))
            .ToList();

        return parameters is not null && parameters.Any() ? "?" + string.Join("&", parameters) : string.Empty;
    }

    /// <summary>
    /// Formats a date to the UTC string format expected by the API.
    /// </summary>
    protected static string FormatDate(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the sellerContractId query parameter.
    /// </summary>
    protected static KeyValuePair<string, string> GetContractParameter(ManoManoAccount account) =>
        new("sellerContractId", account.SellerContractId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Copies the request diagnostics of a response to a response carrying a different data type.
    /// </summary>
    protected static ManoManoResponse<TResult> CopyResponse<TSource, TResult>(ManoManoResponse<TSource> source, TResult data) => new()
    {
        IsSuccess = source.IsSuccess,
        StatusCode = source.StatusCode,
        Method = source.Method,
        Url = source.Url,
        ApiKey = source.ApiKey,
        RequestBody = source.RequestBody,
        Body = source.Body,
        Data = data,
        Error = source.Error,
        ErrorCode = source.ErrorCode,
        RequestId = source.RequestId,
        DurationMs = source.DurationMs
    };

    /// <summary>
    /// Gets the base URL of the environment associated with the given account (no trailing slash).
    /// </summary>
    public static string GetBaseUrl(ManoManoAccount account) => account.UseSandbox ? ManoManoDefaults.SandboxBaseUrl : ManoManoDefaults.ProductionBaseUrl;

    /// <summary>
    /// Parses a ManoMano error response and builds a readable message.
    /// </summary>
    public static (string Message, string ErrorCode, string RequestId) ParseError(int statusCode, string body)
    {
        var prefix = statusCode <= 0 ? "Marketplace API error." : $"Marketplace API error, HTTP {statusCode}";
        string message = null;
        string errorCode = null;
        string requestId = null;

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                if (JToken.Parse(body) is JObject json)
                {
                    requestId = json.Value<string>("requestId");

                    if (json["error"] is JObject errorToken)
                    {
                        var error = errorToken.ToObject<ErrorDetail>();
                        errorCode = error?.AppCode;
                        message = $"{prefix}{(string.IsNullOrWhiteSpace(errorCode) ? string.Empty : $" [{errorCode}]")} {error?.Message}".TrimEnd();
                    }
                    else if ((json["message"] ?? json["error"]) is JValue simpleError && !string.IsNullOrWhiteSpace(simpleError.ToString()))
                    {
                        message = $"{prefix} {simpleError}";
                    }
                }
            }
            catch
            {
                // The body could not be parsed; the raw body is used below
            }

            //fallback to the raw (truncated) body
            message ??= $"{prefix} {(body.Length > 500 ? body[..500] : body)}";
        }

        message ??= prefix;

        if (statusCode == 401)
            message += " Check the API key and the sandbox/production environment.";
        else if (statusCode == 403)
            message += " The request is not allowed for this contract.";

        return (message, errorCode, requestId);
    }

    #endregion

    #region Request management

    /// <summary>
    /// Sends an API request.
    /// </summary>
    public virtual async Task<ManoManoResponse<TResult>> SendAsync<TResult>(
        ManoManoAccount account,
        HttpMethod method,
        string path,
        IEnumerable<KeyValuePair<string, string>> query = null,
        object body = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);

        var url = GetBaseUrl(account) + path + BuildQuery(query);
        var json = body is null ? null : JsonConvert.SerializeObject(body, SerializerSettings);
        var maskedKey = MaskApiKey(account.ApiKey);

        if (string.IsNullOrWhiteSpace(account.ApiKey))
        {
            return new ManoManoResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                RequestBody = json,
                Error = "No API key is configured for this account."
            };
        }

        var isIdempotent = method == HttpMethod.Get;
        var attempt = 1;

        while (true)
        {
            var result = new ManoManoResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                ApiKey = maskedKey,
                RequestBody = json
            };

            using var request = new HttpRequestMessage(method, url);

            request.Headers.TryAddWithoutValidation(ManoManoDefaults.ApiKeyHeader, account.ApiKey.Trim());

            if (json is not null)
            {
                request.Content = new StringContent(json, Encoding.UTF8);
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            }

            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var timeoutValue = timeout ?? TimeSpan.FromSeconds(ManoManoDefaults.RequestTimeoutSeconds);

            requestTimeout.CancelAfter(timeoutValue);

            var retryDelay = TimeSpan.Zero;
            var canRetry = false;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                using var response = await _httpClient.SendAsync(request, requestTimeout.Token);

                var responseBody = await response.Content.ReadAsStringAsync(requestTimeout.Token);

                stopwatch.Stop();

                result.StatusCode = (int)response.StatusCode;
                result.Body = responseBody;
                result.IsSuccess = response.IsSuccessStatusCode;

                if (result.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(responseBody))
                    {
                        try
                        {
                            result.Data = JsonConvert.DeserializeObject<TResult>(responseBody, SerializerSettings);
                        }
                        catch (Exception exception)
                        {
                            result.IsSuccess = false;
                            result.Error = $"Response is not valid JSON: {exception.Message}. Body: {(responseBody.Length > 500 ? responseBody[..500] : responseBody)}";
                        }
                    }
                }
                else
                {
                    (result.Error, result.ErrorCode, result.RequestId) = ParseError(result.StatusCode, responseBody);

                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        //quota exceeded: retry after the suggested delay when it is short, otherwise surface a quota error
                        var suggestedDelay = GetRetryAfter(response);

                        if (suggestedDelay.HasValue && suggestedDelay.Value <= ManoManoDefaults.MaxRetryDelay && attempt < ManoManoDefaults.MaxAttemptsPerRequest)
                        {
                            canRetry = true;
                            retryDelay = suggestedDelay.Value;
                        }
                        else
                        {
                            result.ErrorCode = ManoManoDefaults.QuotaErrorCode;
                            result.Error += " You have exceeded your quota: please try again later.";
                        }
                    }
                    else if (isIdempotent && ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout))
                    {
                        //transient server error: safe to retry read-only requests (exponential backoff)
                        canRetry = true;
                        retryDelay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                //the operation could not complete before the configured timeout elapsed
                stopwatch.Stop();

                result.Error = $"Marketplace API error. The operation could not complete within the configured {timeoutValue.TotalSeconds:0} second timeout.";

                canRetry = isIdempotent;
                retryDelay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
            }
            catch (HttpRequestException exception)
            {
                stopwatch.Stop();
                result.Error = $"Marketplace API connection error: {exception.Message}";

                canRetry = isIdempotent;
                retryDelay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
            }

            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

            if (await IsDebugEnabledAsync())
            {
                await _zendatraLogger.LogMessageAsync($"ManoMano API call (attempt {attempt}) {method.Method} {url} -> {result.StatusCode} in {result.DurationMs} ms, " +
                    $"ApiKey: {maskedKey}{Environment.NewLine}" +
                    $"RequestBody: {ManoManoLogService.Truncate(json, 20000)}{Environment.NewLine}" +
                    $"ResponseBody: {ManoManoLogService.Truncate(result.Body, 20000)}" +
                    (string.IsNullOrEmpty(result.Error) ? string.Empty : $"{Environment.NewLine}Error: {result.Error}"));
            }

            if (!canRetry || attempt >= ManoManoDefaults.MaxAttemptsPerRequest)
                return result;

            if (retryDelay > TimeSpan.Zero)
                await Task.Delay(retryDelay, cancellationToken);

            attempt++;
        }
    }

    #endregion

    #region Sales orders (Fulfillment API)

    /// <summary>
    /// Gets the sales orders.
    /// </summary>
    public virtual Task<ManoManoResponse<OrderListResponse>> GetOrdersAsync(ManoManoAccount account, DateTime? statusUpdatedFromUtc, string status, int page, int limit)
    {
        var query = new List<KeyValuePair<string, string>> { GetContractParameter(account) };

        if (statusUpdatedFromUtc.HasValue)
            query.Add(new KeyValuePair<string, string>("statusUpdatedFrom", FormatDate(statusUpdatedFromUtc.Value)));

        if (!string.IsNullOrEmpty(status))
            query.Add(new KeyValuePair<string, string>("status", status));

        query.Add(new KeyValuePair<string, string>("requestedLimit", Math.Max(1, limit).ToString(CultureInfo.InvariantCulture)));
        query.Add(new KeyValuePair<string, string>("page", Math.Max(1, page).ToString(CultureInfo.InvariantCulture)));

        return SendAsync<OrderListResponse>(account, HttpMethod.Get, ManoManoDefaults.OrdersPath, query);
    }

    /// <summary>
    /// Gets the detail of a sales order.
    /// </summary>
    public virtual Task<ManoManoResponse<OrderResponse>> GetOrderAsync(ManoManoAccount account, string orderReference) =>
        SendAsync<OrderResponse>(account, HttpMethod.Get, $"{ManoManoDefaults.OrdersPath}/{Uri.EscapeDataString(orderReference ?? string.Empty)}",
            new[] { GetContractParameter(account) });

    /// <summary>
    /// Accepts sales orders (bulk operation).
    /// </summary>
    public virtual Task<ManoManoResponse<BulkResultResponse>> AcceptOrdersAsync(ManoManoAccount account, IList<string> orderReferences)
    {
        var actions = orderReferences
            .Select(reference => new OrderActionRequest { OrderReference = reference, SellerContractId = account.SellerContractId })
            .ToList();

        return SendAsync<BulkResultResponse>(account, HttpMethod.Post, ManoManoDefaults.AcceptOrdersPath, body: actions);
    }

    /// <summary>
    /// Refuses sales orders (bulk operation).
    /// </summary>
    public virtual Task<ManoManoResponse<BulkResultResponse>> RefuseOrdersAsync(ManoManoAccount account, IList<string> orderReferences)
    {
        var actions = orderReferences
            .Select(reference => new OrderActionRequest { OrderReference = reference, SellerContractId = account.SellerContractId })
            .ToList();

        return SendAsync<BulkResultResponse>(account, HttpMethod.Post, ManoManoDefaults.RefuseOrdersPath, body: actions);
    }

    /// <summary>
    /// Creates shippings on sales orders (bulk operation).
    /// </summary>
    public virtual Task<ManoManoResponse<BulkResultResponse>> CreateShippingsAsync(ManoManoAccount account, IList<ShippingRequest> shippings) =>
        SendAsync<BulkResultResponse>(account, HttpMethod.Post, ManoManoDefaults.ShippingsPath, body: shippings);

    /// <summary>
    /// Refunds sales orders (bulk operation).
    /// </summary>
    public virtual Task<ManoManoResponse<BulkResultResponse>> RefundOrdersAsync(ManoManoAccount account, IList<RefundRequest> refunds) =>
        SendAsync<BulkResultResponse>(account, HttpMethod.Post, ManoManoDefaults.RefundsPath, body: refunds);

    #endregion

    #region Product catalog (Offer API)

    /// <summary>
    /// Searches the products in the catalog by EAN (GTIN).
    /// </summary>
    public virtual async Task<ManoManoResponse<EanSearchResponse>> SearchProductsByEanAsync(ManoManoAccount account, IList<string> eans)
    {
        //the API expects the locale the seller wants to search in
        var locale = ManoManoDefaults.GetPlatform(account.Platform)?.Locale;

        var searches = eans
            .Select(ean => new EanSearchRequest { Ean = ean, Locale = locale })
            .ToList();

        var response = await SendAsync<JToken>(account, HttpMethod.Post, ManoManoDefaults.EanSearchPath,
            new[] { GetContractParameter(account) }, body: searches);

        var typed = new EanSearchResponse { Content = new List<EanSearchResult>() };

        try
        {
            switch (response.Data)
            {
                case JObject json when json["content"] is JArray content:
                    typed.Content = content.ToObject<List<EanSearchResult>>() ?? new List<EanSearchResult>();
                    break;
                case JArray array:
                    typed.Content = array.ToObject<List<EanSearchResult>>() ?? new List<EanSearchResult>();
                    break;
                case JObject singleton when singleton["ean"] is not null:
                    typed.Content.Add(singleton.ToObject<EanSearchResult>());
                    break;
            }
        }
        catch (Exception exception)
        {
            response.IsSuccess = false;
            response.Error = $"The service search response could not be parsed: {exception.Message}";
        }

        return CopyResponse(response, typed);
    }

    /// <summary>
    /// Sets (creates or updates) the product offers on the catalog (bulk operation).
    /// </summary>
    public virtual Task<ManoManoResponse<PutOffersResponse>> PutOffersAsync(ManoManoAccount account, IList<OfferRequest> offers) =>
        SendAsync<PutOffersResponse>(account, HttpMethod.Put, ManoManoDefaults.OffersPath,
            new[] { GetContractParameter(account) }, offers);

    /// <summary>
    /// Gets the offers of the catalog (paginated).
    /// </summary>
    /// <param name="skus">Optional SKUs to filter on.</param>
    /// <param name="online">True to return only online offers, false for the complete catalog.</param>
    public virtual Task<ManoManoResponse<OfferInfoResponse>> GetOffersInfoAsync(ManoManoAccount account, IList<string> skus, bool online, int page, int limit)
    {
        var query = new List<KeyValuePair<string, string>> { GetContractParameter(account) };

        if (skus is not null && skus.Any())
            query.Add(new KeyValuePair<string, string>("skus", string.Join(",", skus)));

        query.Add(new KeyValuePair<string, string>("page", Math.Max(1, page).ToString(CultureInfo.InvariantCulture)));
        query.Add(new KeyValuePair<string, string>("limit", Math.Max(1, limit).ToString(CultureInfo.InvariantCulture)));

        if (!online)
            query.Add(new KeyValuePair<string, string>("offersType", "full"));

        return SendAsync<OfferInfoResponse>(account, HttpMethod.Get, ManoManoDefaults.OfferInfoPath, query);
    }

    /// <summary>
    /// Updates the stock and/or the price of existing offers in the catalog.
    /// </summary>
    public virtual Task<ManoManoResponse<OfferUpdateResponse>> UpdateOffersAsync(ManoManoAccount account, IList<OfferUpdateItem> items)
    {
        var request = new OfferUpdateRequest
        {
            Content = new List<OfferUpdateContract>
            {
                new()
                {
                    SellerContractId = account.SellerContractId,
                    Items = items.ToList()
                }
            }
        };

        return SendAsync<OfferUpdateResponse>(account, HttpMethod.Patch, ManoManoDefaults.OfferUpdatePath, body: request);
    }

    #endregion
}
