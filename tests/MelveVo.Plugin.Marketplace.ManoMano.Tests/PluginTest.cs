using System.Reflection;
using ManoMano.Example;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Xunit;

//the host's engine and the manager's run locks are shared by the whole process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// Starts the example host (host stand-in, plugin, API replacement, seeded store) for each test
/// </summary>
public abstract class PluginTest : IAsyncLifetime
{
    protected ExampleHost Host { get; private set; }

    protected ManoManoManager Manager => Host.Get<ManoManoManager>();

    protected ManoManoApi.ManoManoApiState Api => Host.Api.State;

    public async Task InitializeAsync()
    {
        Host = await ExampleHost.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
    }

    /// <summary>
    /// Gets the seeded ManoMano account
    /// </summary>
    protected async Task<ManoManoAccount> GetAccountAsync()
    {
        return await Host.Get<ManoManoAccountService>().GetAccountByIdAsync(1);
    }

    /// <summary>
    /// Calls a member of the manager that follows the licence check (protected ones included)
    /// </summary>
    protected async Task<T> BehindLicenceAsync<T>(string methodName, params object[] args)
    {
        var method = typeof(ManoManoManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(candidate => candidate.Name == methodName && candidate.GetParameters().Length == args.Length
                && candidate.GetParameters().Zip(args).All(pair => pair.Second is null || pair.First.ParameterType.IsInstanceOfType(pair.Second)));
        var task = (Task)method.Invoke(Manager, args);
        await task;

        return method.ReturnType.IsGenericType ? (T)method.ReturnType.GetProperty("Result").GetValue(task) : default;
    }
}
