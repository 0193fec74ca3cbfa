// Stands in for the ManoMano marketplace API (a server that can't be had here): command-line entry point.
// dotnet run --project stubs/ManoManoApi -- --urls http://127.0.0.1:5089 [--seed PATH]
namespace ManoManoApi;

static class Program
{
    static async Task Main(string[] args)
    {
        string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var seed = Arg("--seed") ?? ManoManoApiServer.DefaultSeedPath;
        var state = ManoManoApiState.Load(seed);
        var app = ManoManoApiServer.Build(Arg("--urls") ?? "http://127.0.0.1:5089", state, quiet: false);
        await app.StartAsync();
        Console.WriteLine($"ManoMano API replacement listening on {ManoManoApiServer.GetAddress(app)} (seed {seed}: " +
            $"{state.Sellers.Count} sellers, {state.Orders.Count} orders, {state.PlatformProducts.Count} platform products)");
        await app.WaitForShutdownAsync();
    }
}
