// Stands in for the ManoMano marketplace API (a server that can't be had here): starts the replacement in-process or alone.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ManoManoApi;

/// <summary>A running replacement of the ManoMano API, bound to 127.0.0.1 only.</summary>
public sealed class ManoManoApiServer : IAsyncDisposable
{
    readonly WebApplication _app;

    ManoManoApiServer(WebApplication app, ManoManoApiState state, Uri baseAddress)
    {
        _app = app;
        State = state;
        BaseAddress = baseAddress;
    }

    /// <summary>Bound base address, e.g. http://127.0.0.1:54321/</summary>
    public Uri BaseAddress { get; }

    /// <summary>The live in-memory state (lock <see cref="ManoManoApiState.Sync"/> while reading it during traffic).</summary>
    public ManoManoApiState State { get; }

    /// <summary>seed.json next to the running binary, else next to this assembly.</summary>
    public static string DefaultSeedPath
    {
        get
        {
            var path = Path.Combine(AppContext.BaseDirectory, "seed.json");
            return File.Exists(path) ? path : Path.Combine(Path.GetDirectoryName(typeof(ManoManoApiServer).Assembly.Location) ?? ".", "seed.json");
        }
    }

    /// <summary>Starts the server. Only the port of <paramref name="url"/> is used (0 = any free port); the host is always 127.0.0.1.</summary>
    public static async Task<ManoManoApiServer> StartAsync(string url = "http://127.0.0.1:0", string seedPath = null, CancellationToken cancellationToken = default)
    {
        var state = ManoManoApiState.Load(seedPath ?? DefaultSeedPath);
        var app = Build(url, state, quiet: true);
        await app.StartAsync(cancellationToken);
        return new ManoManoApiServer(app, state, GetAddress(app));
    }

    public async ValueTask DisposeAsync()
    {
        try { await _app.StopAsync(); } catch (ObjectDisposedException) { }
        await _app.DisposeAsync();
    }

    internal static WebApplication Build(string url, ManoManoApiState state, bool quiet)
    {
        var match = Regex.Match((url ?? string.Empty).Split(';')[0], @":(\d+)/*$");
        var port = match.Success ? int.Parse(match.Groups[1].Value) : 0;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(quiet ? LogLevel.Warning : LogLevel.Information);
        var app = builder.Build();
        ManoManoEndpoints.Map(app, state);
        return app;
    }

    internal static Uri GetAddress(WebApplication app)
    {
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()
            ?? throw new InvalidOperationException("The server has no bound address.");
        return new Uri(address.EndsWith('/') ? address : address + "/");
    }
}
