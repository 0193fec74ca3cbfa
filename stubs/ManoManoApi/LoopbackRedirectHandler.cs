// Stands in for the ManoMano marketplace API (a server that can't be had here): sends the plugin's requests to the replacement.
namespace ManoManoApi;

/// <summary>
/// Rewrites each request's scheme, host and port to <see cref="Target"/>, keeping path and query, so the plugin's
/// fixed base URLs reach the local replacement:
/// services.AddHttpClient&lt;ManoManoHttpClient&gt;().AddHttpMessageHandler(() => new LoopbackRedirectHandler(uri));
/// </summary>
public class LoopbackRedirectHandler : DelegatingHandler
{
    public LoopbackRedirectHandler(Uri target) => Target = target ?? throw new ArgumentNullException(nameof(target));

    public Uri Target { get; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Rewrite(request);
        return base.SendAsync(request, cancellationToken);
    }

    void Rewrite(HttpRequestMessage request)
    {
        if (request.RequestUri is { IsAbsoluteUri: true } uri)
            request.RequestUri = new UriBuilder(uri) { Scheme = Target.Scheme, Host = Target.Host, Port = Target.Port }.Uri;
    }
}
