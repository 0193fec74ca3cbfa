/*
 * Carries the outcome of one ManoMano API call: the request line, key and body, the HTTP status,
 * raw and typed response, error fields and elapsed time. FormatDetails turns these into one
 * readable trace, pretty-printing JSON bodies and capping its length, while IsQuotaReached
 * compares ErrorCode ordinally against the quota code.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Result of a ManoMano marketplace API call.
/// </summary>
public class ManoManoResponse<TResult>
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Method { get; set; }
    public string Url { get; set; }

    /// <summary>ApiKey header value as shown in the trace.</summary>
    public string ApiKey { get; set; }

    /// <summary>Request body.</summary>
    public string RequestBody { get; set; }

    /// <summary>Response body.</summary>
    public string Body { get; set; }

    public TResult Data { get; set; }

    /// <summary>Error text.</summary>
    public string Error { get; set; }

    /// <summary>Error code of the response.</summary>
    public string ErrorCode { get; set; }

    /// <summary>ManoMano request id.</summary>
    public string RequestId { get; set; }

    public int DurationMs { get; set; }

    /// <summary>The error code is the quota error code.</summary>
    public bool IsQuotaReached =>
        string.Equals(ErrorCode, ManoManoDefaults.QuotaErrorCode, StringComparison.Ordinal);

    /// <summary>Multi-line trace: request, response status and body.</summary>
    public string FormatDetails()
    {
        var details = new StringBuilder();
        details.AppendLine($"{Method} {Url}");
        if (!string.IsNullOrEmpty(ApiKey))
            details.AppendLine($"{ManoManoDefaults.ApiKeyHeader}: {ApiKey}");

        if (!string.IsNullOrEmpty(RequestBody))
            details.AppendLine(PrettyJson(RequestBody));

        details.AppendLine();
        // Writes a line such as "HTTP 200 • 340 ms • Id abc"; when StatusCode is 0 or less an
        // empty line is written instead.
        details.AppendLine(StatusCode > 0
            ? $"HTTP {StatusCode} • {DurationMs} ms" + (string.IsNullOrEmpty(RequestId) ? string.Empty : " • Id " + RequestId)
            : string.Empty);

        if (!string.IsNullOrEmpty(Body))
            details.AppendLine(PrettyJson(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            details.AppendLine();
            details.AppendLine($"Error: {Error}");
        }

        // TrimEnd drops the newline left by the last AppendLine before the whole trace is capped
        // at MaxLoggedBodyLength.
        return ManoManoLogService.Truncate(details.ToString().TrimEnd(), ManoManoDefaults.MaxLoggedBodyLength);
    }

    /// <summary>
    /// Re-indents JSON text with the client's serializer settings; text that parses to null is
    /// returned unchanged.
    /// </summary>
    private static string PrettyJson(string value)
    {
        try
        {
            var token = JsonConvert.DeserializeObject<JToken>(value, ManoManoHttpClient.SerializerSettings);
            return token?.ToString(Formatting.Indented) ?? value;
        }
        catch
        {
            // Any parse failure returns the text as it was, so the trace is still built for bodies
            // that are not JSON.
            return value;
        }
    }
}
