/*
 * Drives ManoManoHttpClient through an HttpClient whose handler plays back canned replies, so that
 * retry, rate-limit, error-text and reply-shape rules are checked without a network. The Replies
 * handler records each request with its body and picks a reply by how many requests it has seen,
 * repeating the last reply. A test's reply list therefore sets how many refusals come before a
 * success. Each test builds a fresh client over a setting service on a bare Repository<Setting>,
 * then asserts on both the recorded requests and the returned response.
 */
using System.Net;
using System.Net.Http.Headers;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// The rules of the HTTP client on answers the API replacement does not give (server errors, 429, reply shapes)
/// </summary>
public class ManoManoHttpClientTests
{
    /// <summary>
    /// The API key is padded with spaces on purpose: the EAN search test expects the header to
    /// carry it trimmed.
    /// </summary>
    private static readonly ManoManoAccount _account = new() { SellerContractId = 1000123, ApiKey = " mm-test-key-1000123 ", Platform = "FR" };

    /// <summary>Answers the requests in turn with the given replies, the last one repeated</summary>
    private sealed class Replies(params (int Status, string Body, int? RetryAfter)[] replies) : HttpMessageHandler
    {
        /// <summary>
        /// Each entry pairs the request with its content read as a string, or null when the request
        /// has no content.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read here, inside the handler, so that tests can assert on it after the
            // call returns.
            Requests.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            // The index is the request count minus one, capped at the last reply. With two
            // replies, the first request gets reply 0, and the second and every later request get
            // reply 1.
            var (status, body, retryAfter) = replies[Math.Min(Requests.Count, replies.Length) - 1];
            var response = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
            // Retry-After is set only when a value is given, as a delta in seconds, so the null
            // case tests a 429 without the header.
            if (retryAfter.HasValue)
                response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(retryAfter.Value));

            return response;
        }
    }

    private static ManoManoHttpClient Client(Replies replies) =>
        new(null, new HttpClient(replies), new SettingService(new Repository<Setting>()));

    [Theory]
    [InlineData("GET", 2, true)]
    [InlineData("POST", 1, false)]
    [InlineData("PUT", 1, false)]
    [InlineData("PATCH", 1, false)]
    public async Task ServerErrorIsRetriedForReadsOnly(string method, int requests, bool success)
    {
        // One 503, then a 200. A GET sees the 503, is sent again and succeeds after two requests.
        // POST, PUT and PATCH stop after the single 503 and report its message.
        var replies = new Replies((503, "{\"message\":\"Service unavailable\"}", null), (200, "{\"ok\":true}", null));

        // Writes carry a small body so that the client sends content; a GET sends none.
        var response = await Client(replies).SendAsync<JToken>(_account, new HttpMethod(method), "/v2/offers", body: method == "GET" ? null : new[] { 1 });

        Assert.Equal(requests, replies.Requests.Count);
        Assert.Equal(success, response.IsSuccess);
        // The error text joins a fixed label, the status code and the message read from the JSON
        // body.
        Assert.Equal(success ? null : "Marketplace API error, HTTP 503 Service unavailable", response.Error);
    }

    [Theory]
    [InlineData(0, 1, 2, true)]
    [InlineData(0, 3, 3, false)]
    [InlineData(60, 1, 1, false)]
    [InlineData(null, 1, 1, false)]
    public async Task TooManyRequestsIsSentAgainAfterAShortWaitElseReportsTheQuota(int? retryAfter, int refusals, int requests, bool success)
    {
        // Builds the given number of 429 refusals followed by one success. With Retry-After 0, one
        // refusal leads to success on the second request, while three refusals are still refused
        // on the third request and the client stops. A 60-second or missing Retry-After is not
        // waited out, so only one request is made.
        var replies = new Replies([.. Enumerable.Repeat((429, "{}", retryAfter), refusals), (200, "{\"content\":{\"errors\":[]}}", null)]);

        var response = await Client(replies).UpdateOffersAsync(_account, []);

        Assert.Equal(requests, replies.Requests.Count);
        // Success and quota reached are exclusive: every case is exactly one of the two.
        Assert.Equal((success, !success), (response.IsSuccess, response.IsQuotaReached));
        if (!success)
            Assert.EndsWith("You have exceeded your quota: please try again later.", response.Error);
    }

    [Theory]
    [InlineData(400, "{\"error\":{\"app_code\":\"INVALID_BODY\",\"message\":\"Expected a list.\"},\"requestId\":\"r-1\"}", "Marketplace API error, HTTP 400 [INVALID_BODY] Expected a list.", "INVALID_BODY", "r-1")]
    [InlineData(401, "{\"error\":{\"app_code\":\"SELLER_ACCOUNT_NOT_FOUND\",\"message\":\"No seller.\"}}", "Marketplace API error, HTTP 401 [SELLER_ACCOUNT_NOT_FOUND] No seller. Check the API key and the sandbox/production environment.", "SELLER_ACCOUNT_NOT_FOUND", null)]
    [InlineData(403, "{\"message\":\"Denied\"}", "Marketplace API error, HTTP 403 Denied The request is not allowed for this contract.", null, null)]
    [InlineData(409, "{\"error\":\"Conflict\"}", "Marketplace API error, HTTP 409 Conflict", null, null)]
    [InlineData(502, "<html>Bad gateway</html>", "Marketplace API error, HTTP 502 <html>Bad gateway</html>", null, null)]
    [InlineData(404, "", "Marketplace API error, HTTP 404", null, null)]
    public async Task ErrorIsReadWithItsCodeRequestAndHint(int status, string body, string error, string errorCode, string requestId)
    {
        // Each case has a single reply, so the error comes from the first and only request.
        var response = await Client(new Replies((status, body, null))).AcceptOrdersAsync(_account, ["M250001001"]);

        // error.app_code and requestId fill ErrorCode and RequestId. A 401 adds a key and
        // environment hint, and a 403 adds a contract hint. A plain error string or a non-JSON
        // body is used as the message, and an empty body leaves only the status.
        Assert.Equal((false, status, error, errorCode, requestId), (response.IsSuccess, response.StatusCode, response.Error, response.ErrorCode, response.RequestId));
    }

    [Theory]
    [InlineData("{\"content\":[{\"ean\":\"4006381333931\",\"mmid\":7,\"is_publishable\":true}]}", 1)]
    [InlineData("[{\"ean\":\"4006381333931\",\"mmid\":7,\"is_publishable\":true}]", 1)]
    [InlineData("{\"ean\":\"4006381333931\",\"mmid\":7,\"is_publishable\":true}", 1)]
    [InlineData("{\"content\":null}", 0)]
    [InlineData("{\"content\":[{\"ean\":\"4006381333931\",\"mmid\":\"seven\"}]}", -1)]
    [InlineData("<html>", -1)]
    public async Task EanSearchReadsEachReplyShape(string body, int found)
    {
        var replies = new Replies((200, body, null));

        var response = await Client(replies).SearchProductsByEanAsync(_account, ["4006381333931"]);

        var (request, requestBody) = Assert.Single(replies.Requests);
        // The EAN search goes to the v1 listings path with the seller contract id as a query
        // parameter, unlike the v2 offer paths.
        Assert.Equal("https://api.marketplace.manomano.com/v1/listings/eans/platform-products?sellerContractId=1000123", request.RequestUri.ToString());
        Assert.Equal("mm-test-key-1000123", Assert.Single(request.Headers.GetValues("Mano-Api-Key")));
        // Platform FR becomes the fr_FR locale on each EAN item of the body.
        Assert.Equal("[{\"ean\":\"4006381333931\",\"locale\":\"fr_FR\"}]", requestBody);
        // A found value of -1 marks a reply that must fail to parse, either a string mmid or HTML.
        // Content is still an empty list in that case, as the count check shows.
        Assert.Equal(found >= 0, response.IsSuccess);
        Assert.Equal(Math.Max(0, found), response.Data.Content.Count);
        // Only the parsed cases check that the first item's mmid reads as a long and that its
        // publishable flag is set.
        if (found > 0)
            Assert.Equal((7L, true), (response.Data.Content[0].Mmid, response.Data.Content[0].IsPublishable));
    }

    [Fact]
    public async Task NothingIsSentWithoutAnApiKey()
    {
        var replies = new Replies((200, "{}", null));

        // An API key made only of whitespace counts as missing.
        var response = await Client(replies).GetOffersInfoAsync(new ManoManoAccount { SellerContractId = 1000123, ApiKey = " " }, ["SKU-1"], false, 1, 50);

        // No request goes out, yet the response still carries the URL it would have called, with
        // the SKUs, paging and offer type in the query.
        Assert.Empty(replies.Requests);
        Assert.Equal((false, "No API key is configured for this account."), (response.IsSuccess, response.Error));
        Assert.Equal("https://api.marketplace.manomano.com/v2/offers/info?sellerContractId=1000123&skus=SKU-1&page=1&limit=50&offersType=full", response.Url);
    }
}
